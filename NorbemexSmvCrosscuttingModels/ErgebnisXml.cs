namespace Norbemex.Smv.Crosscutting.Models
{
    /// <summary>
    /// Hilfsklasse für das Parsen der DEUEV-Ergebnis-XML.
    /// </summary>
    public class ErgebnisXml
    {
        /// <summary>
        /// Dateiname der Ergebnis-Datei
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// Response-ID der Ergebnis-Datei
        /// </summary>
        public string ResponseId { get; set; }
    }
}
