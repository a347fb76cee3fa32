/*
 * Runs the dakota program, or the assistant program for backups, as a separate process with one
 * command-line switch per operation. Each method that returns a result starts its process and
 * blocks in WarteAufExitCode for up to five minutes. It then hands a fresh DakotaErgebnis holding
 * the exit code to PruefeExitCode, which fills in Meldung and IstFehler from a fixed table. The
 * two void methods only launch a process and release its handle without waiting, so they report
 * nothing back. Calls share no state beyond the two paths and the timeout.
 */
using System.Diagnostics;
using System.IO;

namespace Norbemex.Smv.dakota
{
    public class DakotaApi : IDakotaApi
    {
        /// <summary>
        /// Every operation except Backup uses this path: all but ErzeugeAnalysedatei start it, and
        /// ErzeugeAnalysedatei takes its directory.
        /// </summary>
        private readonly string dakotaExe;
        /// <summary>
        /// Only Backup starts this program; ErzeugeAnalysedatei does not use it.
        /// </summary>
        private readonly string assistentExe;
        /// <summary>
        /// Milliseconds passed to WaitForExit: 300000 ms is 300 seconds, so each run gets five
        /// minutes.
        /// </summary>
        private readonly int timeout = 300000;

        public DakotaApi(string dakotaExe, string assistentExe)
        {
            this.dakotaExe = dakotaExe;
            this.assistentExe = assistentExe;
        }


        public DakotaErgebnis PrüfeDakotaStatus()
        {
            // The two-string overload passes "-s" as the whole argument line.
            var process = Process.Start(dakotaExe, "-s");
            DakotaErgebnis result = new DakotaErgebnis();
            result.ExitCode = WarteAufExitCode(process);
            // Turns the raw exit code into Meldung and IstFehler by changing the result object in
            // place.
            PruefeExitCode(ref result);

            return result;
        }
        public DakotaErgebnis SetzeZertifikat(string zertifikat)
        {
            // ArgumentList quotes each entry separately, so the certificate text, after its "BN"
            // prefix, reaches the program as one argument even if it contains spaces.
            var startInfo = new ProcessStartInfo(dakotaExe);
            startInfo.ArgumentList.Add("-z");
            startInfo.ArgumentList.Add("BN" + zertifikat);
            var process = Process.Start(startInfo);
            DakotaErgebnis result = new DakotaErgebnis();
            result.ExitCode = WarteAufExitCode(process);

            PruefeExitCode(ref result);
            return result;
        }
        public DakotaErgebnis Datenverarbeiten()
        {
            // Same start, wait and map sequence as PrüfeDakotaStatus; only the switch differs.
            var process = Process.Start(dakotaExe, "-x");

            DakotaErgebnis result = new DakotaErgebnis();
            result.ExitCode = WarteAufExitCode(process);

            PruefeExitCode(ref result);
            return result;
        }
        public DakotaErgebnis Stammdatenupdate()
        {
            var process = Process.Start(dakotaExe, "-staup");
          
            DakotaErgebnis result = new DakotaErgebnis();
            result.ExitCode = WarteAufExitCode(process);

            PruefeExitCode(ref result);
            return result;
        }

        public DakotaErgebnis Backup()
        {
            // The assistant program's exit code is read with the same table as dakota's.
            var process = Process.Start(assistentExe, "-backupx");

            DakotaErgebnis result = new DakotaErgebnis();
            result.ExitCode = WarteAufExitCode(process);

            PruefeExitCode(ref result);
            return result;
        }

        /// <summary>
        /// Waits up to the timeout. A run still going then is ended with its child processes, and
        /// the exit code it gets from that is not one of dakota's, so it counts as an error.
        /// </summary>
        private int WarteAufExitCode(Process process)
        {
            // The using block releases the process handle on every path, including after a kill.
            using (process)
            {
                if (!process.WaitForExit(timeout))
                {
                    process.Kill(true);
                    // Kill returns before the process tree has gone, and reading ExitCode from a
                    // process that has not exited throws, so this wait must come first.
                    process.WaitForExit();
                }
                // Read inside the using block, because ExitCode is no longer available once the
                // Process is disposed.
                return process.ExitCode;
            }
        }

        public void ZeigeKurzprotokoll()
        {
            // Disposing the Process only releases the handle and does not stop the program; ?.
            // skips the disposal when Start returns null, and no exit code is checked.
            Process.Start(dakotaExe, "-k")?.Dispose();
        }



        public void ErzeugeAnalysedatei()
        {
            // SupportAssistent.exe is looked up in the directory that holds dakotaExe, not through
            // assistentExe; like ZeigeKurzprotokoll, this does not wait.
            Process.Start(Path.Combine(Path.GetDirectoryName(dakotaExe), "SupportAssistent.exe"))?.Dispose();
        }

        /// <summary>
        /// Public and static, so it can map exit codes outside this class; it writes only Meldung
        /// and IstFehler and leaves ExitCode as given.
        /// </summary>
        public static void PruefeExitCode(ref DakotaErgebnis ergebnis)
        {
            // Warning codes come in pairs, where the odd code repeats the even code's case and
            // adds that the certificate expires within the set period, as with 2 and 3, 90 and 91,
            // or 100 and 101. These cases set only Meldung, so IstFehler stays false.
            switch (ergebnis.ExitCode)
            {
                case 1:
                    ergebnis.Meldung = "Alle Dateien wurden verarbeitet und das Zertifikat läuft in der angegebenen Frist ab.";
                    break;
                case 2:
                    ergebnis.Meldung = "Es sind keine Daten zur Verarbeitung vorhanden.";
                    break;
                case 3:
                    ergebnis.Meldung = "Es sind keine Daten zur Verarbeitung vorhanden und das Zertifikat läuft in der angegebenen Frist ab.";
                    break;
                case 6:
                    ergebnis.Meldung = "Aktion vom Anwender abgebrochen.";
                    break;
                case 7:
                    ergebnis.Meldung = "Aktion vom Anwender abgebrochen und das Zertifikat läuft in der angegebenen Frist ab.";
                    break;
                case 90:
                    ergebnis.Meldung = "Es liegt ein fertiges Zertifikat vor und es wurde erfolgreich ein Nachfolgezertifikat beantragt.";
                    break;
                case 91:
                    ergebnis.Meldung = "Es liegt ein fertiges Zertifikat vor und es wurde erfolgreich ein Nachfolgezertifikat beantragt. Das aktive Zertifikat läuft in der angegebenen Frist ab.";
                    break;
                case 100:
                    ergebnis.Meldung = "Es ist seit x-Tagen kein Stammdatenupdate durchgeführt worden. dakota wurde ohne Fehler beendet.";
                    break;
                case 101:
                    ergebnis.Meldung = "Es ist seit x-Tagen kein Stammdatenupdate durchgeführt worden und das Zertifikat läuft in der angegebenen Frist ab. dakota wurde ohne Fehler beendet.";
                    break;
                case 200:
                    ergebnis.Meldung = "Es ist seit x-Tagen keine Schlüsselsicherung durchgeführt worden. dakota wurde ohne Fehler beendet.";
                    break;
                case 201:
                    ergebnis.Meldung = "Es ist seit x-Tagen keine Schlüsselsicherung durchgeführt worden und das Zertifikat läuft in der angegebenen Frist ab. dakota wurde ohne Fehler beendet.";
                    break;
                case 300:
                    ergebnis.Meldung = "Es ist seit x-Tagen kein Stammdatenupdate und keine Schlüsselsicherung durchgeführt worden. dakota wurde ohne Fehler beendet.";
                    break;
                case 301:
                    ergebnis.Meldung = "Es ist seit x-Tagen kein Stammdatenupdate und keine Schlüsselsicherung durchgeführt worden und das Zertifikat läuft in der angegebenen Frist ab. dakota wurde ohne Fehler beendet";
                    break;

                // Every listed code from here on sets IstFehler; 4 and 5 follow the same even/odd
                // certificate pairing.
                case 4:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "Eine oder mehrere Dateien konnten nicht verarbeitet werden.";
                    break;
                case 5:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "Eine oder mehrere Dateien konnten nicht verarbeitet werden und das Zertifikat läuft in der angegebenen Frist ab.";
                    break;

                case 9:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "dakota ist registriert aber noch nicht betriebsbereit.";
                    break;
                // Codes 9 and 10 produce the same message.
                case 10:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "dakota ist registriert aber noch nicht betriebsbereit.";
                    break;
                case 14:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "Falscher Programmaufruf, Programmabbruch.";
                    break;
                case 16:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "Interner Fehler, Programmabbruch.";
                    break;
                case 18:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "dakota.ag wird bereits ausgeführt. Schließen Sie dakota.ag, bevor Sie eSMV verwenden.";
                    break;
                case 20:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "Fehler sind aufgetreten und das Zertifikat ist nicht vorhanden.";
                    break;
                case 30:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "dakota ist nicht registriert.";
                    break;
                case 40:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "Die Verbindung zum Stammdatenupdateserver war nicht möglich.";
                    break;
                case 41:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "Die Verbindung zum Stammdatenupdateserver war wiederholt nicht möglich.";
                    break;
                case 50:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "Der Stammdatenupdateserver wurde seit mehr als 10 Tagen nicht erreicht und daher wurde die Lizenz gesperrt.";
                    break;
                // Exit code 0 changes nothing, so Meldung stays empty and IstFehler stays false.
                case 0:
                    break;
                // Any code not listed, such as 8, 15 or a negative value, becomes an error with a
                // generic message.
                default:
                    ergebnis.IstFehler = true;
                    ergebnis.Meldung = "Unbekannter Fehler";
                    break;
            }
        }
    }
}
