using System;
using System.Xml.Serialization;

namespace Norbemex.Smv
{
    /// <summary>
    /// Only the bbnr of Davbn drives routing. GueltigAb becomes ValidFrom of a direct routing. A
    /// DateTime.MinValue there is replaced by DatabaseDateTimeMinValue.
    /// </summary>
    [Serializable]
    public class Uebertragungsdaten
    {
        #region LetzteAenderung
        /// <summary>
		/// Datum der letzten Änderung                   (JJJJ-MM-TT)
        /// </summary>
        [XmlAttribute("letzte_aenderung")]
        public DateTime LetzteAenderung { get; set; }
        #endregion

        #region GueltigAb
        /// <summary>
        /// das Gültigkeitsdatum der Datenübertragung          (JJJJ-MM-TT)
        /// </summary>
        [XmlAttribute("gueltig_ab")]
        public DateTime GueltigAb { get; set; }
        #endregion

        #region Entschluesselung
        /// <summary>
        /// Betriebsnummer der DATENANNAHME- STELLE, bei der die EINZUGSSTELLE 
        /// die Entschlüsselungs- möglichkeit erworben hat
        /// </summary>
        [XmlElement("Davbn")]
        public BetriebsNummer DavEntschluesselung { get; set; }
        #endregion

        #region ASNEmpfang
        /// <summary>
        /// Betriebsnummer der DATENANNAHMESTELLE, 
        /// an die die EINZUGSSTELLE die ASNs senden kann
        /// </summary>
        [XmlElement("Astbn")]
        public BetriebsNummer DavAnnahme { get; set; }
        #endregion
    }
}
