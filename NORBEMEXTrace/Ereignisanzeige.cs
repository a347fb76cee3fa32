using System.Diagnostics;

namespace NORBEMEX.Trace
{
    internal class Ereignisanzeige
    {
        //Der Name des LOGs
        //letztlich kann auch jedes bestehende genutzt werden, also auch System oder Security
        private const string LOG = "Application";

        private bool initialisiert;

        // Quelle ist der Name der Anwendung, die Log-Einträge schreibt
        public string Quelle
        {
            get;
            set;
        }

        /// <summary>
        /// The flag is set only after the source check and creation succeed, so if either throws,
        /// the next error entry tries again.
        /// </summary>
        private void Initialisieren()
        {
            if (!EventLog.SourceExists(Quelle))
                EventLog.CreateEventSource(Quelle, LOG);

            initialisiert = true;
        }

        public void SchreibeFehlereintrag(string text)
        {
            // The event source is registered lazily, on the first error entry, not when Quelle is
            // set.
            if (!initialisiert)
                Initialisieren();

            EventLog.WriteEntry(Quelle, text, EventLogEntryType.Error);
        }
    }
}
