/*
 * Pairs a deserialized master data file with the routings derived from it. Both are set only by
 * the constructor and are stored as given.
 */
using System.Collections.Generic;

namespace Norbemex.Smv
{
    public class Stammdaten
    {
        #region Routings
        public List<RoutingKasseDav> Routings { get; private set; }
        #endregion

        #region Stammdatendatei
        public Stammdatendatei Stammdatendatei { get; private set; }
        #endregion

        public Stammdaten(Stammdatendatei stammdatendatei, List<RoutingKasseDav> routings)
        {
            Stammdatendatei = stammdatendatei;
            Routings = routings;
        }
    }
}
