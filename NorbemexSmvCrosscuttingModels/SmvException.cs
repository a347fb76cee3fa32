/*
 * Domain exception of the SMV module; DateiInfo throws it for invalid file names.
 */
using System;

namespace Norbemex.Smv.Crosscutting.Models
{
    /// <summary>
    /// Spezielle fachliche Ausnahme des SMV-Moduls.
    /// </summary>
    public class SmvException : Exception
    {
        public SmvException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the caught exception as InnerException, so its stack trace survives wrapping.
        /// </summary>
        public SmvException(string message, Exception e)
            : base(message, e)
        {
        }
    }
}
