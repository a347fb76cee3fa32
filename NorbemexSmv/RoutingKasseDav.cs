/*
 * One routing row that ties a Kasse and its successor number to a Dav number for a validity
 * interval. StammdatenImport fills it, and ValidUntil ends as DateTime.MaxValue when no end is
 * known.
 */
using System;

namespace Norbemex.Smv
{
    public class RoutingKasseDav
    {
        #region Kasse
        public string Kasse { get; set; }
        #endregion

        #region Kurzbezeichnung
        public string Kurzbezeichnung { get; set; }
        #endregion
        
        #region Nachfolger
        public string Nachfolger { get; set; }
        #endregion
        
        #region Dav
        public string Dav { get; set; }
        #endregion
        
        #region ValidFrom
        public DateTime ValidFrom { get; set; }
        #endregion
        
        #region ValidUntil
        public DateTime? ValidUntil { get; set; }
        #endregion

        /// <summary>
        /// Returns a new instance with the same property values; all of them are strings or dates,
        /// so changing the copy leaves the original alone.
        /// </summary>
        public RoutingKasseDav Copy()
        {
            return new RoutingKasseDav
            {
                Kasse = this.Kasse,
                Kurzbezeichnung = this.Kurzbezeichnung,
                Nachfolger = this.Nachfolger,
                Dav = this.Dav,
                ValidFrom = this.ValidFrom,
                ValidUntil = this.ValidUntil
            };
        }
    }
}
