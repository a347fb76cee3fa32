using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Norbemex.Smv {
    public class Trace {
        #region Initialisierung
        /// <summary>
        /// Set only after the engine is initialised; until then every entry is dropped silently.
        /// </summary>
        private static bool isInitialized;
        /// <summary>
        /// Traceausgabe: Initialisiere Trace-Engine
        /// </summary>
        public static void Init(string tracedatei, int maxLogFiles = 7) {
            // Lösche alte Standard-SMV-Logfiles bis auf die konfigurierte Anzahl
            LoescheAlteDateien(tracedatei, maxLogFiles);

            // Initialisiere Trace-Engine
            NORBEMEX.Trace.Trace.Initialisieren("eSMV", tracedatei);

            // Merke Erfolg
            isInitialized = true;
        }
        /// <summary>
        /// Lösche alte Dateien
        /// </summary>
        /// <remarks>Behalte nur die neuesten maxLogFiles Standard-Tracedateien NAME_YYYY_MM_DD.ext</remarks>
        private static void LoescheAlteDateien(string tracedatei, int maxLogFiles) {
            // Any failure ends the cleanup without error, so Init still initialises the engine.
            try {
                string verzeichnis = Path.GetDirectoryName(tracedatei);
                string dateiname = Path.GetFileNameWithoutExtension(tracedatei);
                string erweiterung = Path.GetExtension(tracedatei);

                // Example: for C:\log\smv.log the pattern is ^smv_\d{4}_\d{2}_\d{2}\.log$, tested
                // against the file name.
                String pattern = $"^{Regex.Escape(dateiname)}_\\d{{4}}_\\d{{2}}_\\d{{2}}{Regex.Escape(erweiterung)}$";
                // The date format makes descending name order newest first, so Skip keeps the
                // newest maxLogFiles; 0 or less deletes every match.
                Directory.GetFiles(verzeichnis, "*" + erweiterung, SearchOption.TopDirectoryOnly)
                                    .Where(x => Regex.IsMatch(Path.GetFileName(x), pattern))
                                    .OrderByDescending(x => x)
                                    .Skip(maxLogFiles)
                                    .AsParallel().ForAll(file => File.Delete(file));
            }
            catch {
                // möglich, wenn zwei Programme gleichzeitig starten
            }
        }
        #endregion

        #region Einträge schreiben
        /// <summary>
        /// Trace-Eintrag vom Typ Fehler 
        /// </summary>
        public static void Fehler(string txt) {
            if (!isInitialized)
                return;

            NORBEMEX.Trace.Trace.Fehler(txt);
        }
        /// <summary>
        /// Trace-Eintrag vom Typ Warnung 
        /// </summary>
        public static void Warnung(string txt) {
            if (!isInitialized)
                return;

            NORBEMEX.Trace.Trace.Warnung(txt);
        }
        /// <summary>
        /// Trace-Eintrag vom Typ Information
        /// </summary>
        public static void Info(string txt) {
            if (!isInitialized)
                return;
            NORBEMEX.Trace.Trace.Info(txt);
        }
        #endregion
    }
}
