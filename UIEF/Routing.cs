/*
 * Holds Verfahren, Dav and a file sequence number Dateifolgenummer. Increment steps the number and
 * IsValid range-checks candidate values; Sendung prints the number six digits wide through Format.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace UI.EF
{
    public class Routing
    {
        internal const string Format = "000000";

        private const int MAX = 999999;

        private const int MIN = 0;

        private const int FIRST = 1;

        /// <summary>
        /// Null starts at 1, 999999 wraps to 0 and anything else adds one; for example, 41 becomes
        /// 42. The new value is written back to the property, so the caller must keep this object.
        /// </summary>
        public int Increment()
        {
            if (Dateifolgenummer == null)
            {// erste Datei
                Dateifolgenummer = FIRST;
            }
            else if (Dateifolgenummer == MAX)
            {
                Dateifolgenummer = MIN;
            }
            else
            {
                Dateifolgenummer++;
            }
            
            return Dateifolgenummer.Value;
        }

        /// <summary>
        /// Null does not match the pattern, so IsValid(null) is false; both 0 and 999999 pass.
        /// </summary>
        public static bool IsValid(int? wert)
        {
            return (wert is >= MIN and <= MAX);
        }

        public string? Verfahren { get; set; }

        public string? Dav { get; set; }

        public int? Dateifolgenummer { get; set; }

        public virtual Annahmestelle? Annahmestelle { get; set; }
    }
}
