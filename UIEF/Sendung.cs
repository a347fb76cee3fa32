/*
 * Models a transmitted file. Sendung holds the header data and gets a GUID Id, SendungHochschule
 * adds the university reports, the Annahmestelle and the processing result, and
 * SendungKrankenkasse adds the insurer reports and its result. The file name joins Verfahren,
 * Version and Transfernummer, and the sequence number is printed six digits wide with
 * Routing.Format.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace UI.EF
{
    /// <summary>
    /// Entität für die Datenbank
    /// </summary>
    public class Sendung
    {
        public string Id { get; set; }

        public DateTime Zeitpunkt { get; set; }

        public string? Verfahren { get; set; }

        public string? Version { get; set; }

        public string? Transfernummer { get; set; }

        public string? Dav { get; set; }
        public int? Dateifolgenummer { get; set; }

        public string? VerfahrensMerkmal { get; set; }

        public string? Hochschulnummer { get; set; }

        public string? VersionSendungHeader { get; set; }

        /// <summary>
        /// Null gives an empty string, and 42 gives '000042'.
        /// </summary>
        [NotMapped]
        public string DateifolgenummerAsString => Dateifolgenummer.HasValue ? Dateifolgenummer.Value.ToString(Routing.Format) : "";

        /// <summary>
        /// Null parts become empty in the concatenation; for example, Verfahren 'AB', Version null
        /// and Transfernummer '007' give 'AB007'.
        /// </summary>
        [NotMapped]
        public string Dateiname => Verfahren + Version + Transfernummer;

        [NotMapped]
        public List<string>? Validierungsfehler { get; set; }

        public Sendung()
        {
            Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so this object also gets a fresh GUID Id.
        /// </summary>
        public Sendung(string dav, string verfahren, string version, string transfernummer, int dateifolgenummer, DateTime zeitpunkt, string hochschulnummer) : this()
        {
            Zeitpunkt = zeitpunkt;
            Verfahren = verfahren;
            Version = version;
            Transfernummer = transfernummer;
            Dav = dav;
            Dateifolgenummer = dateifolgenummer;
            Hochschulnummer = hochschulnummer;
        }
    }

    public class SendungHochschule : Sendung
    {
        public SendungHochschule()
        {
        }

        public SendungHochschule(string dav, string verfahren, string version, string transfernummer, int dateifolgenummer, DateTime zeitpunkt, string hochschulnummer) : base(dav, verfahren, version, transfernummer, dateifolgenummer, zeitpunkt, hochschulnummer)
        {
        }

        public string? ResponseId { get; set; }

        public string? VerarbeitungsergebnisId { get; set; }

        /// <summary>
        /// Held only in memory, separate from the mapped MeldungenHochschule collection.
        /// </summary>
        [NotMapped]
        public IEnumerable<MeldungHochschule>? MeldungenAsEnumerable { get; set; }

        /// <summary>
        /// Starts as an empty set, so adding reports needs no null check.
        /// </summary>
        public virtual ICollection<MeldungHochschule> MeldungenHochschule { get; set; } = new HashSet<MeldungHochschule>();

        public string? VersionHsToKv { get; set; }

        public virtual Annahmestelle? Annahmestelle { get; set; }

        public virtual Verarbeitungsergebnis? Verarbeitungsergebnis { get; set; }
    }

    public class SendungKrankenkasse : Sendung
    {
        public SendungKrankenkasse()
        {
        }

        [NotMapped]
        public IEnumerable<MeldungKrankenkasse>? MeldungenAsEnumerable { get; set; }

        public virtual ICollection<MeldungKrankenkasse> MeldungenKrankenkasse { get; set; } = new HashSet<MeldungKrankenkasse>();

        public string? VersionKvToHs { get; set; }

        public virtual Verarbeitungsergebnis? Verarbeitungsergebnis { get; set; }
    }
}
