/*
 * Holds one dakota run's exit code, message and error flag, and ToString formats them as a single
 * line.
 */
namespace Norbemex.Smv
{
    public class DakotaErgebnis
    {
        public string Meldung { get; set; } = "";
        public int ExitCode { get; set; }
        public bool IstFehler { get; set; }

        public override string ToString()
        {
            // Every non-error result is labelled a warning, even exit code 0 with an empty
            // Meldung.
            if (IstFehler)
            {
                return "Fehler dakota (" + ExitCode + "): " + Meldung;
            }
            return "Warnung dakota (" + ExitCode + "): " + Meldung;
        }
    }
}
