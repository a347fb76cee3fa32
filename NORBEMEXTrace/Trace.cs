/*
 * A process-wide static tracer writes semicolon-separated lines to a log4net file that rolls by
 * both date and size, optionally through an asynchronous or parallel forwarding appender.
 * Initialisieren must be called first: it stores the logging mode and product name, then sets
 * TraceDatei, which checks the directory and builds the appender for the logger named after the
 * product. Until a logger exists, every write method returns silently. Errors also go to the
 * Windows event log once QuelleEreignisanzeige is set.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using System;
using System.Diagnostics;
using System.IO;

namespace NORBEMEX.Trace
{
    public static class Trace
    {
        private static ILog logger;
        private static Ereignisanzeige ereignisanzeige;
        private static bool ereignisSchreiben;
        private static string quelleEreignisanzeige;
        private static string traceDatei;
        private static String Produkt;
        private static LoggingMode LoggingMode;

        public static Tracelevel TraceLevel { get; set; }

        static Trace()
        {
            // The static default of Alles lets every message through until a caller lowers the
            // level.
            TraceLevel = Tracelevel.Alles;
        }

        public static void Initialisieren(string produkt, string pfadTraceDatei, LoggingMode loggingMode = LoggingMode.Sync)
        {
            // Mode and product are stored before TraceDatei is set because InitLogger reads both;
            // calling this again with another path replaces the appenders of the product's logger.
            LoggingMode = loggingMode;
            Produkt = produkt;
            TraceDatei = pfadTraceDatei;
        }

        public static string TraceDatei
        {
            get
            {
                return traceDatei;
            }
            private set
            {
                if (string.IsNullOrEmpty(value))
                    return;

                // The field, not value, goes to InitLogger because PruefeTraceVerzeichnis may have
                // switched to the temp folder.
                if (PruefeTraceVerzeichnis(value))
                    InitLogger(traceDatei);
            }
        }

        private static bool PruefeTraceVerzeichnis(string datei)
        {
            FileInfo dateiInfo = null;
            try
            {
                dateiInfo = new FileInfo(datei);
                if (!dateiInfo.Directory.Exists)
                    dateiInfo.Directory.Create();

                traceDatei = datei;
                return true;
            }
            catch
            {
                // The fallback keeps only the file name and places it in the temp folder, so a
                // trace.log in an unusable directory becomes trace.log under the temp path; a null
                // dateiInfo means the path itself was invalid.
                try
                {
                    if (dateiInfo == null)
                        return false;

                    traceDatei = Path.Combine(Path.GetTempPath(), dateiInfo.Name);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        private static void InitLogger(string datei)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

            // These global properties feed the %property{pcName} and %property{pid} parts of the
            // layout, so each line carries the machine name and process id.
            GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;
            GlobalContext.Properties["pcName"] = Environment.MachineName;
            PatternLayout layout = new PatternLayout();
            // Fields, including date and time, are separated by semicolons, giving lines of the
            // form date;time;machine;user;pid;level;message that can be split like CSV.
            layout.ConversionPattern = "%date{yyyy-MM-dd;HH:mm:ss.fff};%property{pcName};%username;%property{pid};%level;%message%newline";
            layout.ActivateOptions();
            
            RollingFileAppender appender = new RollingFileAppender();
            appender.Name = Produkt;
            appender.AppendToFile = true;
            appender.File = datei;
            // The extension stays at the end when the date suffix is added, so the suffix goes
            // before it.
            appender.PreserveLogFileNameExtension = true;
            appender.Layout = layout;
            appender.MaxSizeRollBackups = 10;
            // 104857600 bytes is 100 × 1024 × 1024, which is 100 MB per file before a size roll.
            appender.MaxFileSize = 104857600;
            appender.DatePattern = "_yyyy_MM_dd";
            // Composite rolls both on a new date and on reaching the size limit, and
            // MaxSizeRollBackups limits the numbered size backups.
            appender.RollingStyle = RollingFileAppender.RollingMode.Composite;
            appender.ActivateOptions();

            hierarchy.Root.Level = Level.All;
            hierarchy.Configured = true;
            // The appender of an earlier call is closed, so each message goes to the new file only.
            ((Logger)LogManager.GetLogger(Produkt).Logger).RemoveAllAppenders();

            // In Async and Parallel mode, a forwarding appender from Log4Net.Async wraps the file
            // appender and hands events on to it; Sync and any other value attach the file
            // appender directly.
            if(LoggingMode == LoggingMode.Async)
            {
                Log4Net.Async.AsyncForwardingAppender asyncAppender = new Log4Net.Async.AsyncForwardingAppender();
                asyncAppender.AddAppender(appender);
                asyncAppender.ActivateOptions();
                logger = LogManager.GetLogger(Produkt);
                ((Logger)logger.Logger).AddAppender(asyncAppender);
            }
            else
                if (LoggingMode == LoggingMode.Parallel)
            {
                Log4Net.Async.ParallelForwardingAppender parallelAppender = new Log4Net.Async.ParallelForwardingAppender();
                parallelAppender.AddAppender(appender);
                parallelAppender.ActivateOptions();
                logger = LogManager.GetLogger(Produkt);
                ((Logger)logger.Logger).AddAppender(parallelAppender);
            }
            else
            {
                logger = LogManager.GetLogger(Produkt);
                ((Logger)logger.Logger).AddAppender(appender);
            }
        }

        public static string QuelleEreignisanzeige
        {
            get
            {
                return quelleEreignisanzeige;
            }
            set
            {
                quelleEreignisanzeige = value;
                if (ereignisanzeige == null && !string.IsNullOrEmpty(quelleEreignisanzeige))
                {
                    ereignisanzeige = new Ereignisanzeige();
                    ereignisanzeige.Quelle = value;
                }

                // Once created, the event log writer keeps its first source, so a later non-empty
                // value only changes the property, while an empty or null value stops event log
                // writes.
                ereignisSchreiben = ereignisanzeige != null && !string.IsNullOrEmpty(quelleEreignisanzeige);
            }
        }

        public static void Fehler(string text)
        {
            // With TraceLevel Aus (0), every level check fails at its first condition, and only
            // Status still writes.
            if (TraceLevel < Tracelevel.Fehler || logger == null)
                return;

            // The event source is registered under Application on the first such write if it does
            // not exist yet.
            if (ereignisSchreiben)
                ereignisanzeige.SchreibeFehlereintrag(text);

            logger.Error(text);
        }

        public static void Warnung(string text)
        {
            if (TraceLevel < Tracelevel.Warnung || logger == null)
                return;

            logger.Warn(text);
        }

        public static void Info(string text)
        {
            if (TraceLevel < Tracelevel.Info || logger == null)
                return;

            logger.Info(text);
        }

        public static void Debug(string text)
        {
            if (TraceLevel < Tracelevel.Debug || logger == null)
                return;

            logger.Debug(text);
        }

        public static void Status(string text)
        {
            // Status ignores TraceLevel and writes at log4net level Info.
            if (logger == null)
                return;

            logger.Info(text);
        }
    }
}
