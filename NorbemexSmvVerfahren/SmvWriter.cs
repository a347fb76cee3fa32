/*
 * Writes a SendungHochschule through a writer that is chosen on first use and then kept in _writer
 * for every later call.
 */
using UI.EF;

namespace Norbemex.Smv.Verfahren
{
    public class SmvWriter
    {
        internal static WriterHochschuleBase? _writer;

        public static bool AlteVersionVerwenden = false;

        internal SmvWriter() { }

        public static void Write(string fullFileName, SendungHochschule sendung)
        {
            SetWriter();
            _writer?.Write(fullFileName, sendung);
        }

        private static void SetWriter()
        {
            if (_writer != null)
            {
                return;
            }

            // The 1.0.0 format is used before the cut-over date or when AlteVersionVerwenden is
            // set; setting the flag after the first Write has no effect, because the cached writer
            // stays.
            if (Constant.TODAY < new DateTime(2023, 7, 1) || AlteVersionVerwenden)
                _writer = new WriterHochschule1_0_0();
            else
                _writer = new WriterHochschule2_0_0();
        }
    }
}
