/*
 * Writes trace messages for one product into a log4net file that rolls by size, and copies error
 * messages to the Windows event log once an event source is set. Setting TraceDatei checks or
 * creates the directory, then builds the appender and attaches it to the logger named after the
 * product. Until that has happened, every Log method returns without writing. Each Log method
 * compares TraceLevel with its own level before forwarding to the log4net logger, while LogStatus
 * ignores the level.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using log4net.Repository;
using log4net.Core;
using System.IO;
using log4net.Util;

namespace NORBEMEX.Trace
{
    public class Log4NetTrace : ITrace
    {
        private ILog logger;
        private Ereignisanzeige ereignisanzeige;
        private bool ereignisSchreiben;
        private string quelleEreignisanzeige;
        private string traceDatei;
        private string produkt;

        public Tracelevel TraceLevel { get; set; }

        public Log4NetTrace(string produkt)
        {
            this.produkt = produkt;
            // Alles is the highest level, so by default every message passes the level checks.
            TraceLevel = Tracelevel.Alles;
        }

        public string TraceDatei
        {
            get
            {
                return traceDatei;
            }
            set
            {
                // Null or empty leaves the current file and logger unchanged.
                if (string.IsNullOrEmpty(value))
                    return;

                // PruefeTraceVerzeichnis stores the path it settled on in traceDatei, and that
                // path may be a file of the same name in the temp folder, so the logger is built
                // from the field rather than from value.
                if (PruefeTraceVerzeichnis(value))
                    InitLogger(traceDatei);
            }
        }

        private bool PruefeTraceVerzeichnis(string datei)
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
                // If the directory cannot be used, only the file name is kept and placed in the
                // user's temp folder; if even FileInfo failed, there is no name, and false means
                // no logger is built.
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

        private void InitLogger(string datei)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            PatternLayout layout = new PatternLayout();
            layout.ConversionPattern = "%date{yyyy-MM-dd HH:mm:ss} %username [%thread] %-5level - %message%newline";
            layout.ActivateOptions();

            RollingFileAppender appender = new RollingFileAppender();
            appender.Name = produkt;
            appender.AppendToFile = true;
            appender.File = datei;
            appender.Layout = layout;
            // The file rolls by size only: at 1 GB it becomes a numbered backup, and at most 5
            // backups are kept beside the active file.
            appender.MaxSizeRollBackups = 5;
            appender.MaximumFileSize = "1GB";
            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
            appender.ActivateOptions();

            // Root level All lets every log4net level through, so filtering is left to the
            // TraceLevel checks in the Log methods.
            hierarchy.Root.Level = Level.All;
            hierarchy.Configured = true;

            logger = LogManager.GetLogger(produkt);
            // The appender of an earlier file is closed, so each message goes to the new file only.
            ((Logger)logger.Logger).RemoveAllAppenders();
            ((Logger)logger.Logger).AddAppender(appender);
        }

        public string QuelleEreignisanzeige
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

        public void LogFehler(string text)
        {
            // Tracelevel values rise in declaration order, so with TraceLevel Warnung (2) an error
            // passes because 2 < 1 is false, while LogInfo returns because 2 < 3.
            if (TraceLevel < Tracelevel.Fehler || logger == null)
                return;

            // The event source is registered under Application on the first such write if it does
            // not exist yet.
            if (ereignisSchreiben)
                ereignisanzeige.SchreibeFehlereintrag(text);

            logger.Error(text);
        }

        public void LogWarnung(string text)
        {
            if (TraceLevel < Tracelevel.Warnung || logger == null)
                return;

            logger.Warn(text);
        }

        public void LogInfo(string text)
        {
            if (TraceLevel < Tracelevel.Info || logger == null)
                return;

            logger.Info(text);
        }

        public void LogDebug(string text)
        {
            if (TraceLevel < Tracelevel.Debug || logger == null)
                return;

            logger.Debug(text);
        }

        public void LogStatus(string text)
        {
            // Status messages skip the TraceLevel check, so they are written at level Info even
            // when TraceLevel is Aus.
            if (logger == null)
                return;

            logger.Info(text);
        }
    }
}
