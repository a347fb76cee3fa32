using System;
using System.Xml.Serialization;

namespace Norbemex.Smv
{
    /// <summary>
    /// Insurer entry. GueltigAbSpecified follows the XmlSerializer Specified pattern. When it is
    /// false, gueltig_ab is left out on serialization. A missing attribute leaves GueltigAb at
    /// DateTime.MinValue. Routing uses the DFUE dates, not this one.
    /// </summary>
    public class Einzugsstelle
    {
        #region BetriebsNummer
        /// <summary>
        /// eine vom GKV Spitzenverband (Vorsatz GS+6 -stellige Zifferncodierung) 
        /// an jeden Krankenversicherungsträger vergebene Nummer.
        /// </summary>
        [XmlAttribute("bbnr")]
        public string BetriebsNummer { get; set; }
        #endregion

        #region GueltigAb
        /// <summary>
        /// Gültigkeitsdatum der Krankenkasse ab dem die BBNR der EINZUGSSTELLE verwendet wird
        /// </summary>
        [XmlAttribute("gueltig_ab")]
        public DateTime GueltigAb { get; set; }

        #endregion

        #region NachfolgeBetriebsNummer
        /// <summary>
        /// Nachfolgebetriebsnummer
        /// </summary>
        [XmlAttribute("nachfolge_bn")]
        public string NachfolgeBetriebsNummer { get; set; }

        #endregion

        #region Adressdaten
        /// <summary>
        /// Adressdaten
        /// </summary>
        [XmlElement("Adressdaten")]
        public Adressdaten Adressdaten { get; set; }
        #endregion

        #region GueltigAbSpecified
        /// <summary>
        /// das Attribut "gueltig_ab" ist im schema "required" gekennzeichnet,
        /// aber hier nicht befüllt -> hinzufügen:
        /// </summary>
        [XmlIgnore]
        public bool GueltigAbSpecified { get; set; }
        #endregion
    }

}
