namespace UI.EF
{
    /// <summary>
    /// MeldungHochschule.IstBestaetigt is true only when a linked result has IstFehler false. A
    /// missing result counts as not confirmed.
    /// </summary>
    public class Verarbeitungsergebnis
    {
        public Verarbeitungsergebnis()
        {
            // Only Id is generated; ResponseId must be set by the caller.
            Id = Guid.NewGuid().ToString();
        }

        public string Id { get; set; }

        public string ResponseId { get; set; }

        public string? Version { get; set; }

        /// <summary>
        /// Verarbeitung hatte einen Fehler
        /// </summary>
        public bool IstFehler { get; set; }

        /// <summary>
        /// Nummer der Datei bei Fehler
        /// </summary>
        public long? DateifolgenummerOriginal { get; set; }

        /// <summary>
        /// Klarschrift bei Fehler
        /// </summary>
        public string? Fehlertext { get; set; }

        /// <summary>
        /// Nummer des Fehlers
        /// </summary>
        public string? Fehlernummer { get; set; }

        public string? SendungKrankenkasseId { get; set; }

        public virtual SendungKrankenkasse? SendungKrankenkasse { get; set; }
    }
}
