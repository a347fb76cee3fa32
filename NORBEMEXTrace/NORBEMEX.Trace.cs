/*
 * Declares the trace contract and its enums, and opens this assembly's internal types to the test
 * assembly and XTrace.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("NORBEMEX_Trace_Test")]
[assembly: InternalsVisibleTo("XTrace")]

namespace NORBEMEX.Trace
{
    public interface ITrace
    {
        Tracelevel TraceLevel
        {
            get;
            set;
        }

        string TraceDatei
        {
            get;
            set;
        }

        string QuelleEreignisanzeige
        {
            get;
            set;
        }

        void LogInfo(string text);

        void LogDebug(string text);

        void LogWarnung(string text);

        void LogFehler(string text);

        void LogStatus(string text);
    }

    /// <summary>
    /// Values count from Aus = 0 to Alles = 5, and a message is written when TraceLevel is at least
    /// its own level.
    /// </summary>
    public enum Tracelevel
    {
        Aus,
        Fehler,
        Warnung,
        Info,
        Debug,
        Alles
    }

    public enum LoggingMode
    {
        Sync, // Default
        Async,
        Parallel
    }
}
