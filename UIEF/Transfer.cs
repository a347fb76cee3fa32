/*
 * Keeps a transfer counter for a Verfahren and hands out the next number as a three-digit string.
 */
namespace UI.EF
{
    public class Transfer
    {
        internal const string Format = "000";

        private const int MAX = 999;

        private const int MIN = 1;

        private const int FIRST = 1;

        /// <summary>
        /// Liefert die nächste Folgenummer
        /// </summary>
        public string Increment()
        {
            if (Nummer == null)
            {
                Nummer = FIRST;
            }
            else if (Nummer == MAX)
            {
                Nummer = FIRST;
            }
            else
            {
                Nummer++;
            }

            return Nummer.Value.ToString(Format);
        }

        public string? Verfahren { get; set; }

        public long? Nummer { get; set; }
    }
}
