/*
 * Describes a health insurer by Betriebsnummer and Bezeichnung, with an optional validity date and
 * successor number. It links the insurer to its students and to reports in both directions, and
 * the constructor starts all three collections empty so callers can add to them at once.
 */
using System.Collections.Generic;

namespace UI.EF
{
    public class Krankenkasse
    {
        public Krankenkasse()
        {
            Studenten = new HashSet<Student>();
            MeldungenHochschule = new HashSet<MeldungHochschule>();
            MeldungenKrankenkasse = new HashSet<MeldungKrankenkasse>();
        }

        public override string ToString()
        {
            // A null part becomes empty in the interpolation, so a record with neither value set
            // prints a single space.
            return $"{Betriebsnummer} {Bezeichnung}";
        }

        public virtual ICollection<Student> Studenten { get; set; }

        public virtual ICollection<MeldungHochschule> MeldungenHochschule { get; set; }

        public virtual ICollection<MeldungKrankenkasse> MeldungenKrankenkasse { get; set; }

        public string? Betriebsnummer { get; set; }

        public string? Bezeichnung { get; set; }

        public DateTime? GueltigAb { get; set; }

        public string? NachfolgeBetriebsnummer { get; set; }
    }
}
