/*
 * Holds one number read from an element's bbnr attribute, as used for the Davbn and Astbn
 * elements.
 */
using System;
using System.Xml.Serialization;

namespace Norbemex.Smv
{
    [Serializable]
    public class BetriebsNummer
    {
        #region Betriebsnummer
        /// <summary>
        /// Betriebsnummer Entschlüsselung
        /// </summary>
        [XmlAttribute("bbnr")]
        public string Betriebsnummer { get; set; }
        #endregion
    }
}
