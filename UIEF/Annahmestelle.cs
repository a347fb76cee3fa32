/*
 * Entity holding a receiving point's two string values and its related shipments and routings,
 * with both navigation collections starting empty so items can be added at once.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security.Claims;

namespace UI.EF
{
    public class Annahmestelle
    {
        /// <summary>
        /// The null! initializer only silences nullable warnings; the value stays null until EF or
        /// a caller assigns it.
        /// </summary>
        public string Betriebsnummer { get; set; } = null!;
        public string Bezeichnung { get; set; } = null!;


        public Annahmestelle()
        {
            SendungenHochschule = new HashSet<SendungHochschule>();
            Routings = new HashSet<Routing>();
        }

        public virtual ICollection<SendungHochschule> SendungenHochschule { get; set; }
        public virtual ICollection<Routing> Routings { get; set; }
    }

}
