using System;
using System.Xml.Serialization;

namespace Norbemex.Smv
{
    /// <summary>
    /// Entry of the data acceptance point list. A non-blank successor number makes
    /// GetDavReplacement emit a routing for this point and then follow the successor. Missing
    /// validity dates become DatabaseDateTimeMinValue and DateTime.MaxValue there.
    /// </summary>
    public class Datenannahmestelle
    {
        #region DavBezeichnung
        /// <summary>
        /// die Bezeichnung der Datenannahmestelle
        /// </summary>
        [XmlElement("Davbz")]
        public string DavBezeichnung { get; set; }
        #endregion

        #region GueltigAb
        /// <summary>
        /// Gültigkeitsdatum der Datenannahmestelle ab dem die BBNR der DATENANNAHMESTELLE verwendet wird
        /// </summary>
        [XmlElement("Dav_Gueltig_Ab")]
        public DateTime? GueltigAb { get; set; }
        #endregion

        #region GueltigBis
        /// <summary>
        /// Ende des Gültig- keitsdatums der Datenannahmestelle, in dessen Historie 
        /// eine andere BBNR der DATENANNAHMESTELLE verwendet wird
        /// </summary>
        [XmlElement("Dav_Gueltig_Bis")]
        public DateTime? GueltigBis { get; set; }
        #endregion

        #region Betriebsnummer
        /// <summary>
        /// eine vom GKV Spitzenverband (Vorsatz GS+6-stellige Zifferncodierung) 
        /// an jeden Krankenversicherungsträger vergebene Nummer.
        /// </summary>

        [XmlAttribute("bbnr")]
        public string Betriebsnummer { get; set; }
        #endregion

        #region Nachfolgebetriebsnummer
        /// <summary>
        /// Betriebsnummer Nachfolgekasse
        /// </summary>
        [XmlAttribute("nachfolge_bn")]
        public string NachfolgeBetriebsNummer { get; set; }
        #endregion
    }
}
