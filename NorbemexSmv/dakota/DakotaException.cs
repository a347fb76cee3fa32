/*
 * Carries one or more dakota results as an exception whose Message and ToString both join each
 * result's text with line breaks.
 */
using System;
using System.Linq;

namespace Norbemex.Smv.dakota
{
    public class DakotaException : Exception
    {
        /// <summary>
        /// With no arguments Fehler is empty and Message is empty.
        /// </summary>
        public DakotaException(params DakotaErgebnis[] fehler)
        {
            this.Fehler = fehler;
        }
        public DakotaErgebnis[] Fehler { get; set; }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, Fehler.Select(x => x.ToString()));
        }
        public override string Message {
            get { return string.Join(Environment.NewLine, Fehler.Select(x => x.ToString())); 
            }
        }
    }
}
