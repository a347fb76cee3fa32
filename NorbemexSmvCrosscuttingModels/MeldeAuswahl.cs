/*
 * Bundles a report selection: two selection flags, an eMeldegrund reason and two DateTime values,
 * a semester date and a day date.
 */
using System;

namespace Norbemex.Smv.Crosscutting.Models
{
    public class MeldeAuswahl
    {
        public bool IstAlleAusgewaehlt { get; set; }

        public bool IstUebernehmenAusgewaehlt { get; set; }

        public eMeldegrund Grund { get; set; }

        public DateTime DatumSemester { get; set; }

        public DateTime DatumTag { get; set; }
    }
}
