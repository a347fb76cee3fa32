/*
 * Runs the whole program lifetime from the WPF startup event. A numeric first argument only
 * triggers a certificate-expiry notice and exits. Otherwise a splash screen covers settings
 * loading, trace setup, the licence check, backup, database creation and migration, Stammdaten
 * import, cleanup and compaction, and then the ribbon main window is shown modally. The steps
 * share the static Settings object, so it must be loaded first, because later steps and the trace
 * file path read from it. Once the main window closes or a step lets an exception escape, the
 * process ends through Environment.Exit with code 0 or 1.
 */
using System.Windows;
using System.Text.Json;
using Norbemex.Smv;
using Norbemex.Smv.Verfahren;
using System.IO;
using System.Text.Json.Serialization;
using Norbemex.Smv.Crosscutting.Models;
using UI.Services;
using UI.EF;
using System;
using UI.Views;
using System.Windows.Threading;

namespace UI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void AppStartup(object sender, StartupEventArgs e)
        {
            DialogSplashscreen? p = null;
            try
            {
                // Runs before the splash screen is created, so the background certificate check
                // exits without showing any window.
                ZertifikatspruefungImHintergrund(e);

                p = new DialogSplashscreen();
                p.Show();

                // Settings must load before Trace.Init, because Konstanten.TRACEDATEI is built
                // from Settings.ProgrammSettings.Datenverzeichnis and falls back to the temp
                // folder while that is empty.
                Settings.Load();

                Trace.Init(Konstanten.TRACEDATEI, Konstanten.MAX_TRACEDATEIEN);
                Trace.Info("*** Programmstart");

                TraceKonfig();

                Trace.Info("Prüfe Lizenz");
                Lizenz.PruefeLizenz(Settings.ProgrammSettings.Hochschulnummer);

                // Backup runs ahead of Migration, so the daily copy of the data directory is taken
                // before any schema change.
                Backup();

                // A true result makes ImportStammdaten re-import even if a file with the same name
                // was already imported.
                bool migriert = Migration();
                ImportStammdaten(migriert);

                Bereinigen();

                DatenbankKomprimieren();

                MainWindowRibbon w = new();
                p.Close();
                Current.MainWindow = w;
                // ShowDialog blocks this handler until the main window closes, after which the
                // finally block ends the process with code 0.
                w.ShowDialog();

            }
            catch (Exception ex)
            {
                // p is still null when the failure happened before the splash screen was created,
                // hence the null-conditional close.
                p?.Close();
                Trace.Fehler(ex.ToString());
                MessageBox.Show("Fehler: " + ex.Message, "Programm beendet", MessageBoxButton.OK, MessageBoxImage.Error);
                // Environment.Exit does not return, so the process ends here with code 1.
                Environment.Exit(1);
            }
            finally
            {
                Trace.Info("*** Programmende");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// e.Args excludes the executable path, so args[0] is the first user argument. When it
        /// parses as an integer, e.g. "30", settings are loaded, the number is passed to
        /// Funktionen.ZertifikatAblaufNachricht and the process exits with code 0 before any UI
        /// starts.
        /// </summary>
        private static void ZertifikatspruefungImHintergrund(StartupEventArgs e)
        {
            string[] args = e.Args;
            if (args.Length > 0 && int.TryParse(args[0], out int tage))
            {
                Settings.Load();
                Funktionen.ZertifikatAblaufNachricht(tage);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Does nothing when disabled. Otherwise it only backs up if no backup from today exists in
        /// the configured directory, passing the data directory and AnzahlBackups to
        /// Datensicherung.Sichern. Failures are logged and shown as a warning but do not stop
        /// startup, unlike failures in the other steps.
        /// </summary>
        private static void Backup()
        {
            var datensicherung = Settings.EditSettings.Datensicherung;
            if (!datensicherung.Aktiviert)
            {
                return;
            }

            try
            {
                Trace.Info("Prüfe Datensicherung");
                bool vorhanden = Datensicherung.IstSicherungVonHeuteVorhanden(datensicherung.Verzeichnis);
                if (!vorhanden)
                {
                    Datensicherung.Sichern(Settings.ProgrammSettings.Datenverzeichnis, datensicherung.Verzeichnis, datensicherung.AnzahlBackups);
                }
            }
            catch (Exception ex)
            {
                Trace.Fehler($"Fehler beim Sichern: {ex}");
                MessageBox.Show($"Es konnte keine Datensicherung erstellt werden: {ex.Message}{Environment.NewLine}{Environment.NewLine}Bitte prüfen Sie das Sicherungsverzeichnis in der Konfiguration.", "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// ErstelleDatenbank runs first so IstMigrationNoetig reads a version from an existing
        /// database. The returned tuple carries whether migration is needed, the current version
        /// and the newest version. Returns true only when Migrieren was called.
        /// </summary>
        private static bool Migration()
        {
            Trace.Info("Prüfe Datenbankversion");
            MigrationSqlite.ErstelleDatenbank(eSMVContext.GetConnectionstring());
            var result = MigrationSqlite.IstMigrationNoetig(eSMVContext.GetConnectionstring());
            Trace.Info($"Version: {result.Item2}, neueste Version: {result.Item3}");
            if (result.Item1)
            {
                Trace.Info("Migration wird ausgeführt");
                MigrationSqlite.Migrieren(eSMVContext.GetConnectionstring());
                return true;
            }
            Trace.Info("Keine Migration notwendig");
            return false;
        }

        private static void Bereinigen()
        {
            var bereinigung = Settings.EditSettings.Bereinigung;
            if (!bereinigung.Aktiviert)
            {
                return;
            }

            Trace.Info("Prüfe Bereinigung");

            // Runs once at least Intervall months have passed since LetzteAusfuehrung. With the
            // default DateTime.MinValue and Intervall 6, MinValue plus six months is long past, so
            // cleanup runs on the first start. The new timestamp is saved right away, so the next
            // check measures from now.
            if (DateTime.Now >= bereinigung.LetzteAusfuehrung.AddMonths(bereinigung.Intervall))
            {
                eSMVContext.Bereinigen(Settings.EditSettings.Bereinigung.Intervall);
                Settings.EditSettings.Bereinigung.LetzteAusfuehrung = DateTime.Now;
                Settings.Save();
            }
        }

        private static void ImportStammdaten(bool migriert)
        {
            Trace.Info("Prüfe Stammdatendatei");

            // Parameterstart mit Pfad zu Beitragssatzdatei
            string[] args = Environment.GetCommandLineArgs();
            // Environment.GetCommandLineArgs includes the executable path at index 0, so args[1]
            // is the same first user argument that ZertifikatspruefungImHintergrund reads as
            // e.Args[0]. A path ending in "zip" is imported from disk and recorded, then the
            // process exits with code 0 without opening the main window.
            if (args.Length > 1 && args[1].EndsWith("zip"))
            {
                string dateiname = Path.GetFileName(args[1]);
                Trace.Info($"Lokale Stammdatendatei '{args[1]}' gefunden");
                Stammdaten stammdaten = new StammdatenImport().GetStammdatenLokal(args[1]);
                eSMVContext.ImportRoutingKasseDav(stammdaten);
                Settings.EditSettings.ImportBeitragssatzdatei.LetzteAusfuehrung = DateTime.Now;
                Settings.EditSettings.ImportBeitragssatzdatei.Dateiname = stammdaten.Stammdatendatei.Dateiname;
                Settings.Save();
                MessageBox.Show($"Die Stammdatendatei '{dateiname}' wurde erfolgreich importiert.", "Stammdatendatei importiert", MessageBoxButton.OK, MessageBoxImage.Information);
                Trace.Info("Stammdatendatei erfolgreich importiert");
                Trace.Info("*** Programmende");
                Environment.Exit(0);
                return;
            }

            // Letzte Ausführung prüfen
            if (Settings.EditSettings.ImportBeitragssatzdatei.LetzteAusfuehrung.Date != DateTime.Today | migriert)
            {
                Stammdaten stammdaten = new StammdatenImport().GetStammdaten(Settings.ProgrammSettings.UriBeitragssatzdatei);
                // By operator precedence this is stammdaten != null && (name differs | migriert),
                // so a null result never imports; a new file name or a migration does. With no
                // recorded Dateiname, Equals(null) is false, so the first non-null download is
                // imported. LetzteAusfuehrung changes only on import, so an unchanged file is
                // fetched again on the next start.
                if (stammdaten != null && !stammdaten.Stammdatendatei.Dateiname.Equals(Settings.EditSettings.ImportBeitragssatzdatei.Dateiname) | migriert)
                {
                    eSMVContext.ImportRoutingKasseDav(stammdaten);
                    Settings.EditSettings.ImportBeitragssatzdatei.LetzteAusfuehrung = DateTime.Now;
                    Settings.EditSettings.ImportBeitragssatzdatei.Dateiname = stammdaten.Stammdatendatei.Dateiname;
                    Settings.Save();
                    Trace.Info("Stammdatendatei erfolgreich importiert");
                }
            }
        }

        private static void DatenbankKomprimieren()
        {
            eSMVContext.KomprimierenReparieren();
        }

        /// <summary>
        /// Reads the loaded Settings, so it must run after Settings.Load.
        /// </summary>
        private static void TraceKonfig()
        {
            Trace.Info($"--- Version: {Info.ProgrammVersion}");
            Trace.Info($"--- Programmpfad: {AppContext.BaseDirectory}");
            Trace.Info($"--- Datenverzeichnis: {Settings.ProgrammSettings.Datenverzeichnis}");
            Trace.Info($"--- Windows: {Info.WindowsVersion}");
            Trace.Info($"--- Hochschulnummer: {Settings.ProgrammSettings.Hochschulnummer}");
            Trace.Info($"--- Verfahren: {Settings.ProgrammSettings.Verfahren}");
            Trace.Info($"--- VersionVerfahren: {Settings.ProgrammSettings.VersionVerfahren}");

            Trace.Info($"--- Bereinigung: Aktiviert={Settings.EditSettings.Bereinigung.Aktiviert}, Intervall={Settings.EditSettings.Bereinigung.Intervall}, Letzte Ausführung={Settings.EditSettings.Bereinigung.LetzteAusfuehrung}");
            Trace.Info($"--- Datenabruf: BeimStart={Settings.EditSettings.IstStatusanfrageBeimStart}, Aktiviert={Settings.EditSettings.Datenabruf.Aktiviert}, Intervall={Settings.EditSettings.Datenabruf.Intervall}, Letzte Ausführung={Settings.EditSettings.Datenabruf.LetzteAusfuehrung}");
            Trace.Info($"--- Datensicherung: Aktiviert={Settings.EditSettings.Datensicherung.Aktiviert}, Verzeichnis={Settings.EditSettings.Datensicherung.Verzeichnis}, AnzahlBackups={Settings.EditSettings.Datensicherung.AnzahlBackups}");
            Trace.Info($"--- Beitragssatzdateiimport: Datei={Settings.EditSettings.ImportBeitragssatzdatei.Dateiname}, Letzte Ausführung={Settings.EditSettings.ImportBeitragssatzdatei.LetzteAusfuehrung}");

        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Trace.Fehler($"Unbehandelter Fehler: {e.Exception}");
            MessageBox.Show("Fehler: " + e.Exception.Message + ". Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.", "Unbehandelter Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message
            // instead of ending the process.
            e.Handled = true;
        }
    }
}
