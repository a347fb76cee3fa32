/*
 * Maps the Stammdatendatei root element, collecting repeated Einzugsstelle and Datenannahmestelle
 * elements into lists.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Norbemex.Smv
{
    [XmlRoot(nameof(Stammdatendatei))]
    public class Stammdatendatei
    {
        #region Krankenkassen
        [XmlElement("Einzugsstelle")]
        public List<Einzugsstelle> Krankenkassen { get; set; }
        #endregion

        #region Stammdaten
        [XmlElement("Datenannahmestelle")]
        public List<Datenannahmestelle> Datenannahmestellen { get; set; }
        #endregion

        #region Dateiname
        /// <summary>
        /// Filled by the import from the zip entry name after deserialization.
        /// </summary>
        public string Dateiname { get; set; }
        #endregion
    }
}
