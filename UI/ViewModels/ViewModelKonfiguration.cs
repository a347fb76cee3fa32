/*
 * Edits the shared settings object and runs scheduled jobs while this model exists. Konfig refers
 * to Settings.EditSettings, so bound edits change the settings directly; CommandGeaendert restarts
 * a three-second one-shot timer whose tick saves them, so a burst of edits leads to one save. A
 * one-minute Windows Forms timer checks on each tick whether the status query, the cleanup or the
 * Beitragssatzdatei import is due, using last-run times kept in the settings. Manual actions cover
 * database import, backup, the backup folder choice and the dakota analysis file and short log.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Norbemex.Smv;
using Norbemex.Smv.dakota;
using UI.Commands;
using UI.Business;
using UI.EF;
using UI.Services;
using UI.Views;
using static UI.ViewModels.ViewModelBase;
using Timer = System.Windows.Forms.Timer;
using MessageBox = System.Windows.MessageBox;

namespace UI.ViewModels
{
    public class ViewModelKonfiguration : ViewModelBase
    {
        /// <summary>
        /// Delay in milliseconds between the last edit and the save; 3000 is three seconds.
        /// </summary>
        private const int INTERVALL_SETTINGS = 3000;
        private readonly DakotaApi dakota;
        /// <summary>
        /// Poll interval of the schedule timer in milliseconds; 60000 is one minute, which is why
        /// Timer_Tick compares times at minute precision.
        /// </summary>
        private readonly int INTERVALL = 60000;
        /// <summary>
        /// Windows Forms timer, so Timer_Tick runs on the UI thread.
        /// </summary>
        private readonly Timer timer;
        /// <summary>
        /// Elapsed of a System.Timers.Timer fires on a thread-pool thread, so TimerSettings_Tick
        /// and its Settings.Save do not run on the UI thread.
        /// </summary>
        private readonly System.Timers.Timer timerSettings;
        /// <summary>
        /// These flags make Bereinigen and ImportBeitragssatzdatei return at once while a run is
        /// still in progress, whether it came from the timer or a button.
        /// </summary>
        private bool istBereinigenBusy;
        private bool istErweitert;
        private bool istImportBeitragssatzdateiBusy;

        public ICommand CommandGeaendert => new DelegateCommand(x => OnGeaendert());
        public ICommand CommandBeitragssatz => new DelegateCommand(x => ImportBeitragssatzdatei());
        public ICommand CommandImport => new DelegateCommand(x => Import());
        public ICommand CommandBereinigen => new DelegateCommand(x => Bereinigen());
        public ICommand CommandAnalyse => new DelegateCommand(x => ErzeugeAnalyseDatei());
        public ICommand CommandKurzprotokoll => new DelegateCommand(x => ZeigeKurzprotokoll());
        public ICommand CommandSicherung => new DelegateCommand(x => SichereDaten());
        public ICommand CommandSicherungsVerzeichnis => new DelegateCommand(x => AuswahlVerzeichnis());
        public ICommand CommandZeigeSicherungsVerzeichnis => new DelegateCommand(x => ZeigeVerzeichnis(x));


        public EditSettings Konfig { get; set; } = null!;
        public int[] AuswahlAnzahl { get; set; } = null!;

        public bool IstDebug => Settings.IstDebug;

        //---------------------------------------------------------------------
        // Konstruktor
        //---------------------------------------------------------------------
        public ViewModelKonfiguration() : base()
        {
            Konfig = Settings.EditSettings;
            // An empty backup folder is replaced by the default in the shared settings; this
            // change is not saved here.
            if (string.IsNullOrEmpty(Konfig.Datensicherung.Verzeichnis)) Konfig.Datensicherung.Verzeichnis = Konstanten.SICHERUNGSVERZEICHNIS;

            AuswahlAnzahl = new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24 };
            dakota = new DakotaApi(Settings.Dakota.DakotaExe, Settings.Dakota.AssistentExe);

            timerSettings = new System.Timers.Timer(INTERVALL_SETTINGS);
            // With AutoReset false the save timer fires once per start; it is not started here but
            // only by OnGeaendert.
            timerSettings.AutoReset = false;
            timerSettings.Elapsed += TimerSettings_Tick;

            timer = new Timer();
            timer.Interval = INTERVALL;
            timer.Tick += Timer_Tick;
            // Only the schedule timer runs from construction on, so the first due check comes one
            // minute after the model is created.
            timer.Start();
        }

        //---------------------------------------------------------------------
        // Regelmäßige Überprüfung
        //---------------------------------------------------------------------
        private void Timer_Tick(object? sender, EventArgs e)
        {
            var now = GetDateTimeWithoutSeconds(DateTime.Now);

            var datenabruf = Settings.EditSettings.Datenabruf;
            if (datenabruf.Aktiviert)
            {
                // Intervall counts hours here: with LetzteAusfuehrung 08:15:40 and Intervall 4 the
                // due time is 12:15:00, so the tick at 12:15:20 (now 12:15) runs Statusanfrage;
                // with seconds kept it would wait for a later tick.
                if (now >= GetDateTimeWithoutSeconds(datenabruf.LetzteAusfuehrung.AddHours(datenabruf.Intervall))) Statusanfrage();
            }
            var bereinigung = Settings.EditSettings.Bereinigung;
            if (bereinigung.Aktiviert)
            {
                // Here Intervall counts months, and the same value is passed on to
                // eSMVContext.Bereinigen.
                if (now >= GetDateTimeWithoutSeconds(bereinigung.LetzteAusfuehrung.AddMonths(bereinigung.Intervall))) Bereinigen();
            }
            // Only the date is compared, so any last run before today triggers an attempt; since
            // LetzteAusfuehrung changes only when a new file is imported, an unchanged file name
            // keeps this true and the file is fetched again on later ticks that day.
            if (Settings.EditSettings.ImportBeitragssatzdatei.LetzteAusfuehrung.Date != DateTime.Today) ImportBeitragssatzdatei();
        }

        //---------------------------------------------------------------------
        // Sekunden weglassen für korrekten Vergleich
        //---------------------------------------------------------------------
        private DateTime GetDateTimeWithoutSeconds(DateTime datetime)
        {
            // Keeps year through minute and drops everything finer, so two times within the same
            // minute compare equal.
            return new DateTime(datetime.Year, datetime.Month, datetime.Day, datetime.Hour, datetime.Minute, 0);
        }

        //---------------------------------------------------------------------
        // Bei Änderung der Textboxen nach 3 Sekunden abspeichern
        //---------------------------------------------------------------------
        private void OnGeaendert()
        {
            // Stopping and starting restarts the countdown: edits at 0 s, 1 s and 2.5 s give a
            // single save at 5.5 s.
            if (timerSettings.Enabled) timerSettings.Stop();
            timerSettings.Start();
        }

        //---------------------------------------------------------------------
        // Einstellungen speichern
        //---------------------------------------------------------------------
        private void TimerSettings_Tick(object? sender, EventArgs e)
        {
            timerSettings.Stop();
            Settings.Save();
        }

        //---------------------------------------------------------------------
        // Neue Stammdatendatei laden
        //---------------------------------------------------------------------
        private void ImportBeitragssatzdatei()
        {
            // A second call during a run returns at once; the finally block clears the flag on
            // every exit, the early returns included.
            if (istImportBeitragssatzdateiBusy) return;
            try
            {
                istImportBeitragssatzdateiBusy = true;
                var beitragssatz = new StammdatenImport().GetStammdaten(Settings.ProgrammSettings.UriBeitragssatzdatei);
                if (beitragssatz == null)
                {
                    // A null result is traced but not recorded, so the next tick tries again.
                    Trace.Fehler("Fehler beim Import der Beitragssatzdatei: beitragssatz=null");
                    return;
                }

                // A file with the same name as the last imported one is skipped; string.Equals
                // compares exactly and case-sensitively.
                if (beitragssatz.Stammdatendatei.Dateiname.Equals(Settings.EditSettings.ImportBeitragssatzdatei.Dateiname)) return;
                eSMVContext.ImportRoutingKasseDav(beitragssatz);
                // Time and name are stored only after ImportRoutingKasseDav has returned, so an
                // import that throws leaves the old values and is retried on the next tick.
                Settings.EditSettings.ImportBeitragssatzdatei.LetzteAusfuehrung = DateTime.Now;
                Settings.EditSettings.ImportBeitragssatzdatei.Dateiname = beitragssatz.Stammdatendatei.Dateiname;
                Settings.Save();
            }
            catch (Exception e)
            {
                Trace.Fehler($"Fehler beim Import der Beitragssatzdatei: {e}");
            }
            finally { istImportBeitragssatzdateiBusy = false; }
        }

        //---------------------------------------------------------------------
        // Daten bereinigen
        //---------------------------------------------------------------------
        private void Bereinigen()
        {
            if (istBereinigenBusy) return;
            try
            {
                istBereinigenBusy = true;
                // Cleanup runs before compacting and repairing; if either throws,
                // LetzteAusfuehrung keeps its old value and the timer retries on its next tick.
                eSMVContext.Bereinigen(Settings.EditSettings.Bereinigung.Intervall);
                eSMVContext.KomprimierenReparieren();
                Settings.EditSettings.Bereinigung.LetzteAusfuehrung = DateTime.Now;
                Settings.Save();
            }
            catch(Exception e)
            {
                Trace.Fehler($"Fehler beim Bereinigen: {e}");
            }
            finally { istBereinigenBusy = false; }
        }

        //---------------------------------------------------------------------
        // Daten importieren
        //---------------------------------------------------------------------
        private void Import()
        {
            // Answering No ends the import before any folder is asked for; Cancel in the folder
            // dialog ends it too.
            if (MessageBox.Show($"Sie können vorhandene Dateien, die Sie versendet oder erhalten haben, importieren. Diese Funktion wird i.d.R. nur nach einer Neuinstallation benötigt, um den aktuellen Stand zu erhalten.{Environment.NewLine}{Environment.NewLine}ACHTUNG: Alle bereits vorhandenen Studentendaten in der Datenbank werden endgültig gelöscht. Dieser Vorgang kann nicht rückgängig gemacht werden.{Environment.NewLine}{Environment.NewLine}Fortfahren?", "Neue Daten importieren", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No) return;

            var dir = "";
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                dir = dialog.SelectedPath;
            }

            var dialogFortschritt = new DialogFortschritt("Import", true);
            // The import runs in the dialog's worker with the chosen folder captured by the
            // lambda.
            dialogFortschritt.SetDoWorkMethod((worker, o) => DatenbankImport.Import(worker as BackgroundWorker, dir));
            dialogFortschritt.ShowDialog();
            // The success message appears only when the dialog recorded no error, but
            // OnDataChanged and OnTabItemChanged(0) run in both cases.
            if (dialogFortschritt.Fehler == null) MessageBox.Show("Daten wurden erfolgreich importiert.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
            OnDataChanged();
            OnTabItemChanged(0);
        }

        //---------------------------------------------------------------------
        // Analyse und Kurzprotokoll erzeugen
        //---------------------------------------------------------------------
        private void ErzeugeAnalyseDatei()
        {
            try
            {
                // Failures of the dakota calls are only traced; the user sees no message.
                dakota.ErzeugeAnalysedatei();
            }
            catch (Exception e)
            {
                Trace.Fehler("Analysedatei konnte nicht erzeugt werden: " + e);
            }
        }
        private void ZeigeKurzprotokoll()
        {
            try
            {
                dakota.ZeigeKurzprotokoll();
            }
            catch (Exception e)
            {
                Trace.Fehler("Kurzprotokoll konnte nicht angezeigt werden: " + e);
            }
        }

        //---------------------------------------------------------------------
        // Erweiterte Einstellungen verfügbar
        //---------------------------------------------------------------------
        public bool IstErweitert
        {
            get => istErweitert;
            set
            {
                istErweitert = value;
                // The warning appears each time the flag is set to true, even if it already was;
                // no change notification is raised.
                if (value) MessageBox.Show("Bitte Verwenden Sie die erweiterten Funktionen nur in Absprache mit dem Support." + Environment.NewLine + Environment.NewLine + "Eine unachtsame Verwendung kann ggf. Daten löschen oder die Kommunikation mit den Krankenkassen beeinträchtigen.", "Erweiterte Funktionen", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        //---------------------------------------------------------------------
        // Datensicherung erstellen
        //---------------------------------------------------------------------
        private void SichereDaten()
        {

            try
            {
                var datei = "";
                var startPfad = Settings.EditSettings.Datensicherung.Verzeichnis;
                // Same fallback as in the constructor, for when the backup folder has become empty
                // again.
                if (string.IsNullOrEmpty(startPfad)) startPfad = Konstanten.SICHERUNGSVERZEICHNIS;
                // The dialog opens in the start folder with a .zip name from
                // Datensicherung.GetDateiname; CheckPathExists turns down folders that do not
                // exist.
                using (var o = new SaveFileDialog { InitialDirectory = startPfad, CheckPathExists = true, AddExtension = true, Filter = "Archiv|*.zip", FileName = Datensicherung.GetDateiname() })
                {
                    if (o.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    datei = o.FileName;
                }

                Trace.Info("Manuelle Datensicherung: " + datei);
                var dialog = new DialogFortschritt("Datensicherung", false);
                dialog.SetDoWorkMethod((worker, o) =>
                {
                    (worker as BackgroundWorker)?.ReportProgress(0, "Erstelle Sicherung...");
                    Datensicherung.Sichern(Settings.ProgrammSettings.Datenverzeichnis, datei);
                });
                dialog.ShowDialog();
                // A worker error is rethrown so the catch below traces and shows it and the
                // success message is skipped.
                if (dialog.Fehler != null) throw dialog.Fehler;
                MessageBox.Show("Sicherung erfolgreich", "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception e)
            {
                Trace.Fehler("Fehler beim Sichern: " + e);
                MessageBox.Show("Die Sicherung konnte nicht erstellt werden: " + e.Message, "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        //---------------------------------------------------------------------
        // Ordner zum Speichern der Datensicherung wählen
        //---------------------------------------------------------------------
        private void AuswahlVerzeichnis()
        {
            var startPfad = Settings.EditSettings.Datensicherung.Verzeichnis;
            if (string.IsNullOrEmpty(startPfad)) startPfad = Konstanten.SICHERUNGSVERZEICHNIS;

            using (var o = new FolderBrowserDialog { InitialDirectory = startPfad })
            {
                if (o.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // The chosen folder is saved at once instead of through the delayed save, and
                // Konfig is re-announced so bindings show the new path.
                Settings.EditSettings.Datensicherung.Verzeichnis = o.SelectedPath;
                Settings.Save();
                OnPropertyChanged(nameof(Konfig));
            }
        }

        //---------------------------------------------------------------------
        // Ordner anzeigen
        //---------------------------------------------------------------------
        private void ZeigeVerzeichnis(object? dir)
        {
            try
            {
                // Non-string parameters and folders that do not exist are ignored without a
                // message.
                if (dir is string s && Directory.Exists(s)) Funktionen.StarteDatei(s);
            }
            catch (Exception e)
            {
                Trace.Fehler("ZeigeVerzeichnis: " + e);
            }
        }
    }
}
