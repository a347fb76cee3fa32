/*
 * Holds string fields parsed from a DEUEV error XML: transport identifiers, response code and
 * info, then package data.
 */
namespace Norbemex.Smv.Crosscutting.Models
{
    /// <summary>
    /// Hilfsklasse für das Parsen der DEUEV-Fehler-XML.
    /// </summary>
    public class FehlerXml
    {
        /// <summary>
        /// Transaction ID, Transaktionsnummer
        /// </summary>
        public string TransportRequestID { get; set; }
        public string TransportResponseID { get; set; }
        public string TransportResponseCode { get; set; }
        public string TransportResponseInfo { get; set; }
        /// <summary>
        /// PackageFileNumber stays text here, unlike DateiInfo, which parses its transfer number
        /// into an int.
        /// </summary>
        public string PackageFile { get; set; }
        public string PackageFileNumber { get; set; }
        public string PackageSenderID { get; set; }
        public string PackageReceiverID { get; set; }
        public string PackageRequestID { get; set; }
    }
}
