using System.Xml.Serialization;

namespace Norbemex.Smv
{
    /// <summary>
    /// One DFUE element of the insurer's address data. Each repeated DFUE element becomes one entry
    /// in the list, without a wrapper element.
    /// </summary>
    public class Adressdaten
    {
        #region Kurzbezeichnung
        /// <summary>
        /// die Kurzbezeichnung der Daten- annahmestelle 3-stellig
        /// </summary>
        [XmlElement("Kurzbezeichnung")]
        public string Kurzbezeichnung { get; set; }
        #endregion

        #region Uebertragungsdaten
        /// <summary>
        /// Die Liste der von der Einzugsstelle verwendeten Datenannahme- stellen der Datenübertragung
        /// </summary>
        [XmlElement("DFUE")]
        public System.Collections.Generic.List<Uebertragungsdaten> Uebertragungsdaten { get; set; }
        #endregion
    }
}
