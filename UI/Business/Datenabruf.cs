/*
 * Fetches response files from a server into a working directory, imports them into the database
 * and removes each file and directory once it is stored. Statusanfrage first imports files left
 * over from an earlier run, then empties the directory, has the shared Verarbeitung instance
 * download new files and imports those. RueckmeldungenVerarbeiten treats each subdirectory as one
 * insurer and reads every file as a SendungKrankenkasse. Processing results are matched to the
 * outgoing sendung by LeseVerarbeitungsErgebnis, while notifications update or create students
 * (UpdateStudent) and apply cancellations (MeldungStornieren). Log text and progress go to the
 * BackgroundWorker kept in the static _worker field.
 */
using Norbemex.Smv;
using Norbemex.Smv.Crosscutting.Models;
using Norbemex.Smv.dakota;
using Norbemex.Smv.Verfahren;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using UI.EF;
using UI.Models;
using UI.Services;

namespace UI.Business
{
    internal static class Datenabruf
    {
        /// <summary>
        /// Obtained once in the static constructor and shared by every call of this class.
        /// </summary>
        private static readonly Verarbeitung verarbeitung;
        /// <summary>
        /// Set only by Statusanfrage; Log and several reports in RueckmeldungenVerarbeiten use this
        /// field instead of their parameter, and while it is null those reports are skipped through
        /// the ?. operator.
        /// </summary>
        private static BackgroundWorker _worker;

        static Datenabruf()
        {
            verarbeitung = SingletonVerarbeitung.Get();
        }

        /// <summary>
        /// Returns true if leftover or newly downloaded files were found and handed to
        /// RueckmeldungenVerarbeiten. An SmvException thrown from there leaves this method after
        /// the finally trace, so the caller gets the exception instead of a result.
        /// </summary>
        internal static bool Statusanfrage(BackgroundWorker worker)
        {
            try
            {
                Trace.Info("--- Statusanfrage gestartet");
                _worker = worker;

                var istNeueDaten = false;
                
                Log("Prüfe letzte Verarbeitung", false);
                // Prüfung auf alte Daten, die noch nicht verarbeitet sind
                Directory.CreateDirectory(Settings.ProgrammSettings.VerzeichnisAktuell);
                // The filter is a substring test on the full path, so a file lies outside the
                // check if any folder or file name in its path contains "Archiv" or "eXTra".
                if (Directory.GetFiles(Settings.ProgrammSettings.VerzeichnisAktuell, "*.", SearchOption.AllDirectories).Where(x => !x.Contains("Archiv") && !x.Contains("eXTra")).Any())
                {
                    Log("Es wurden Daten aus der letzten Verarbeitung gefunden.", false);

                    // prüft Sendungen und legt das Ergebnis dann ab
                    RueckmeldungenVerarbeiten(worker);
                    istNeueDaten = true;
                }
                else
                {
                    Trace.Info("Keine alten Daten vorhanden");
                }

                // Neue Daten vom Server abholen
                if (worker?.CancellationPending != true)
                {
                    Log("Rufe neue Daten vom Server ab. Dies kann einen Moment dauern.", false);
                    worker?.ReportProgress(0, new Fortschritt(false, false, true));

                    // das Zielverzeichnis leeren
                    Funktionen.BereinigeVerzeichnis(Settings.ProgrammSettings.VerzeichnisAktuell, true);

                    // Server errors are logged inside and not rethrown, so any files that did
                    // arrive are still checked and imported.
                    StatusanfrageDakota();

                    //Prüfung auf neue Daten
                    if (Directory.GetFiles(Settings.ProgrammSettings.VerzeichnisAktuell, "*.", SearchOption.AllDirectories).Where(x => !x.Contains("Archiv") && !x.Contains("eXTra")).Any())
                    {
                        RueckmeldungenVerarbeiten(worker);
                        istNeueDaten = true;
                    }
                    else
                    {
                        Log("Keine neuen Daten vorhanden", false);
                    }
                }
                return istNeueDaten;
            }
            finally
            {
                Trace.Info("--- Statusanfrage beendet");
            }
        }

        /// <summary>
        /// Each entry of a DakotaException is logged with its own IstFehler flag, so some entries
        /// appear as plain info; any other exception is logged as an error. Neither kind reaches
        /// the caller.
        /// </summary>
        private static void StatusanfrageDakota()
        {
            try
            {
                verarbeitung.Statusanfrage(Settings.ProgrammSettings.VerzeichnisAktuell);
            }
            catch (DakotaException exp)
            {
                foreach (var fehler in exp.Fehler)
                {
                    Log($"{fehler}", fehler.IstFehler);
                }
            }
            catch (Exception exp)
            {
                Log("Fehler: " + exp.Message, true);
            }
        }

        /// <summary>
        /// Each subdirectory not ending in "eXTra" is one insurer, named by its directory name.
        /// Each file is saved through its own context and then deleted, and the directory is
        /// deleted after its last file. An exception stops the rest of that directory but the loop
        /// goes on with the next; the directory keeps its remaining files, so the next
        /// Statusanfrage finds them as leftovers.
        /// </summary>
        internal static void RueckmeldungenVerarbeiten(BackgroundWorker worker)
        {
            bool istFehler = false; // gibt es Fehler bei der Verarbeitung?

            // Deferred query: Sum, Count and the foreach each enumerate it and re-read the
            // directory listing.
            var verzeichnisse = Directory.GetDirectories(Settings.ProgrammSettings.VerzeichnisAktuell).Where(x => !x.EndsWith("eXTra")); // Alle Kassenverzeichnisse
            // This total counts files recursively for the log message only, while the per-insurer
            // loop reads top-level files and skips ".tid.xml".
            var dateiAnzahl = verzeichnisse.Sum(x => Directory.GetFiles(x, "*.", SearchOption.AllDirectories).Count());
            var verzeichnisAnzahl = verzeichnisse.Count();

            var durchlauf = 0;

            var neueMeldungenGesamt = 0;
            var rueckbestaetigungErfolg = 0;
            var rueckbestaetigungFehler = 0;

            Log($"Verarbeite {dateiAnzahl} Dateien von {verzeichnisAnzahl} Kassen");
            // The directory count is sent as the progress value here; durchlauf then reports 1 up
            // to that count.
            worker?.ReportProgress(verzeichnisAnzahl, new Fortschritt(true, true, false));
            
            foreach (var verzeichnis in verzeichnisse)
            {
                string kassenKz = Path.GetFileName(verzeichnis);
                // Checked once per directory, not per file; returning here skips the summary and
                // the final exception even if earlier directories failed.
                if (worker?.CancellationPending == true)
                {
                    Log("Manuell abgebrochen");
                    return;
                }
                worker?.ReportProgress(++durchlauf, new Fortschritt(true, false, false));

                try
                {
                    // Skipped ".tid.xml" files are not deleted one by one but go with the
                    // recursive directory delete.
                    var rueckmeldeDateien = Directory.GetFiles(verzeichnis).Where(x => !x.EndsWith(".tid.xml"));

                    var dateiAnzahlKasse = rueckmeldeDateien.Count();
                    Trace.Info($"Importiere {dateiAnzahlKasse} Dateien für Kasse {kassenKz}");

                    worker?.ReportProgress(dateiAnzahlKasse, new Fortschritt(false, true, false));
                    var dateiZaehlerKasse = 0;

                    // Import follows ascending file name, so an original notification in an
                    // earlier file is stored before a cancellation in a later file looks it up.
                    foreach (string datei in rueckmeldeDateien.OrderBy(x => x)) // sortiert nach Dateinamen aufsteigend
                    {
                        var dateiName = Path.GetFileName(datei);

                        worker?.ReportProgress(++dateiZaehlerKasse, new Fortschritt(false, false, false));

                        Trace.Info("Lese Datei " + datei + " für Kasse " + kassenKz);

                        // Verfahren, Version and Transfernummer come from the file name and
                        // overwrite whatever the read sendung carried.
                        var dateiInfo = new DateiInfo(dateiName);

                        // A read or cast failure leaves this file and the rest of the directory in
                        // place for the catch blocks below.
                        var sendung = (SendungKrankenkasse)SmkReader.Read(datei); // Im schlimmsten Fall wird hier die Exception geworfen!
                        sendung.Verfahren = dateiInfo.Verfahren;
                        sendung.Version = dateiInfo.Version;
                        sendung.Transfernummer = dateiInfo.TransfernummerAsString;

                        Trace.Info("OK");

                        // One context per file makes each file its own commit; a failure in a
                        // later file does not undo earlier ones.
                        using (var context = new eSMVContext())
                        {
                            if (sendung.Verarbeitungsergebnis != null)
                            {
                                Trace.Info("Datei " + dateiName + " enthält ein Verarbeitungsergebnis");
                                LeseVerarbeitungsErgebnis(sendung, context);
                                if (sendung.Verarbeitungsergebnis.IstFehler)
                                {
                                    _worker?.ReportProgress(0, kassenKz + " (Bestätigung Fehler): " + dateiName);
                                    rueckbestaetigungFehler++;
                                }
                                else
                                {
                                    _worker?.ReportProgress(0, kassenKz + " (Bestätigung Erfolg): " + dateiName);
                                    rueckbestaetigungErfolg++;
                                }
                            }
                            else
                            {
                                // Every notification read is counted as new, including duplicates
                                // that are only logged below.
                                Trace.Info($"Datei {dateiName} enthält {sendung.MeldungenAsEnumerable.Count()} Meldungen");
                                #region Logeinträge / Persistierung
                                foreach (MeldungKrankenkasse meldung in sendung.MeldungenAsEnumerable)
                                {
                                    _worker?.ReportProgress(0, $"{kassenKz} (Neue Meldung): {meldung} - {meldung.Student.Kvnr} {meldung.Student.VorUndNachname}");
                                    neueMeldungenGesamt++;

                                    // The duplicate test queries the database by insurer,
                                    // DatensatzId and Zeitpunkt; a duplicate is not attached to
                                    // the sendung.
                                    bool meldungSchonVorhanden = context.MeldungenKrankenkassen.Any(x =>
                                        x.Krankenkasse == meldung.Krankenkasse
                                        && x.DatensatzId == meldung.DatensatzId
                                        && x.Zeitpunkt == meldung.Zeitpunkt);

                                    if (meldungSchonVorhanden)
                                    {
                                        Trace.Warnung($"Die Meldung der Datei '{dateiName}' mit Zeitpunkt={meldung.Zeitpunkt}, Krankenkasse={meldung.Krankenkasse}, DatensatzId={meldung.DatensatzId} ist bereits vorhanden");
                                    }
                                    else
                                    {
                                        // Order matters: UpdateStudent points meldung.Student at
                                        // the tracked or newly created student, whose Id
                                        // MeldungStornieren then uses in its queries.
                                        UpdateStudent(meldung, context);
                                        MeldungStornieren(meldung, context);
                                        sendung.MeldungenKrankenkasse.Add(meldung);
                                    }
                                }
                                #endregion
                            }
                            // The sendung is stored even when it holds only a processing result or
                            // only duplicates.
                            context.SendungenKrankenkasse.Add(sendung);
                            context.SaveChanges();
                        }
                        // Datei löschen
                        File.Delete(datei);
                    }

                    // Verzeichnis löschen
                    Directory.Delete(verzeichnis, true);
                }
                catch (SmvException exp)
                {
                    // Marks the run as failed but lets the loop continue with the next insurer.
                    istFehler = true;
                    Log("Abbruch für Kasse '" + kassenKz + "': " + exp.Message, true);
                }
                catch (Exception exp)
                {
                    istFehler = true;
                    Log(exp.Message, true);
                    // Only the stack trace goes to the trace; the message was already logged
                    // above.
                    Trace.Fehler(exp.StackTrace ?? "");
                }
            }
            // The summary is reported through _worker, not the worker parameter.
            _worker?.ReportProgress(0, "");
            _worker?.ReportProgress(0, $"Neue Meldungen: {neueMeldungenGesamt}");
            _worker?.ReportProgress(0, $"Empfangsbestätigungen Erfolg: {rueckbestaetigungErfolg}");
            _worker?.ReportProgress(0, $"Empfangsbestätigungen Fehler: {rueckbestaetigungFehler}");

            if (istFehler)
            {
                // Thrown only after all directories and the summary, so one failing insurer does
                // not stop the others.
                throw new SmvException("Mindestens ein Fehler");
            }
        }

        /// <summary>
        /// Finds the outgoing SendungHochschule first by Dav, Verfahren and ResponseId, otherwise
        /// by the original Dateifolgenummer, newest Zeitpunkt first. It links the result, sets each
        /// of that sendung's notifications to success or failure and recomputes student status. It
        /// calls no SaveChanges; the caller saves.
        /// </summary>
        internal static void LeseVerarbeitungsErgebnis(SendungKrankenkasse sendung, eSMVContext context)
        {
            if (sendung.Verarbeitungsergebnis == null)
                return;

            var sendungHochschule = context.SendungenHochschule.FirstOrDefault(x => x.Dav != null
                && x.Dav.Equals(sendung.Dav)
                && x.Verfahren != null
                && x.Verfahren.Equals(sendung.Verfahren)
                && x.ResponseId != null
                && x.ResponseId.Equals(sendung.Verarbeitungsergebnis.ResponseId)
                );

            // Fallback when no sendung carries the ResponseId.
            if (sendungHochschule == null)
            {
                // Die ursprüngliche Sendung anhand der Dateifolgenummer
                sendungHochschule = context.SendungenHochschule.Where(x => x.Dav != null
                    && x.Dav.Equals(sendung.Dav)
                    && x.Verfahren != null
                    && x.Verfahren.Equals(sendung.Verfahren)
                    && x.Dateifolgenummer == sendung.Verarbeitungsergebnis.DateifolgenummerOriginal)
                    .OrderByDescending(x => x.Zeitpunkt)
                    .FirstOrDefault();
            }

            if (sendungHochschule != null)
            {
                Log(sendung.Verarbeitungsergebnis);

                sendungHochschule.VerarbeitungsergebnisId = sendung.Verarbeitungsergebnis.Id;
                // Ordered by Zeitpunkt because each student's status is recomputed per
                // notification while ids grows, so later notifications see the cancellations
                // collected before them.
                var meldungenHochschule = context.MeldungenHochschule
                    .Where(x => x.SendungId != null && x.SendungId.Equals(sendungHochschule.Id))
                    .OrderBy(x => x.Zeitpunkt) // reihenfolgetechnisch wichtig!
                    .Include(x => x.Student)
                    .Include(x => x.StornierteMeldung)
                    .ThenInclude(x => x.MeldungKrankenkasse);

                // Meldungen ergänzen
                var ids = new HashSet<string>();
                foreach (var sendungsmeldung in meldungenHochschule)
                {
                    sendungsmeldung.Status = sendung.Verarbeitungsergebnis.IstFehler ? eStatus.VerarbeitungFehler : eStatus.VerarbeitungErfolg;

                    // Student holen
                    var student = StudentenRepository.FindStudent(sendungsmeldung, context);

                    // Only a successful cancellation with a known target marks that target
                    // Storniert and clears the processing date of its linked insurer notification.
                    if ((sendungsmeldung.Status == eStatus.VerarbeitungErfolg && sendungsmeldung.IstStorno) && sendungsmeldung.StornierteMeldung != null)
                    {
                        // Wird diesem Meldung storniert, wird die ursprüngliche Meldung auch als storniert markiert
                        sendungsmeldung.StornierteMeldung.Status = eStatus.Storniert;
                        if (sendungsmeldung.StornierteMeldung.MeldungKrankenkasse != null) // Wird nur von der Krankenkasse ausgefüllt
                            sendungsmeldung.StornierteMeldung.MeldungKrankenkasse.DatumBearbeitung = null;
                        ids.Add(sendungsmeldung.DatensatzId);
                        ids.Add(sendungsmeldung.StornierteMeldung.DatensatzId);
                    }

                    if (student != null)
                    {
                        // Runs for every notification of the sendung, failed ones included.
                        student.Status = StudentenRepository.GetLetzterStatus(student, context, ids);
                    }
                }
            }
            else
            {
                // An unmatched result is only warned about; the caller still counts and stores the
                // sendung.
                Trace.Warnung($"Das Verarbeitungsergebnis der Sendung {sendung.Id} (ResponseId={sendung.Verarbeitungsergebnis.ResponseId}, Dateifolgenummer={sendung.Verarbeitungsergebnis.DateifolgenummerOriginal}) konnte nicht zugeordnet werden.");
            }
        }


        /// <summary>
        /// Writes to the trace only; nothing is reported to the worker.
        /// </summary>
        private static void Log(Verarbeitungsergebnis ergebnis)
        {
            if (!ergebnis.IstFehler)
            {
                Trace.Info($"Verarbeitungsergebnis: Erfolg, Dateifolgenummer={ergebnis.DateifolgenummerOriginal}");
            }
            else
            {
                Trace.Fehler($"Verarbeitungsergebnis: Fehler, Dateifolgenummer={ergebnis.DateifolgenummerOriginal}, ResponseId={ergebnis.ResponseId}, Fehlernummer={ergebnis.Fehlernummer}, Fehlertext={ergebnis.Fehlertext}");
            }
        }

        /// <summary>
        /// Errors are reported with progress -1 and info with 0, so the worker's handler can tell
        /// them apart by that value.
        /// </summary>
        private static void Log(string txt, bool istFehler = false)
        {
            if (!istFehler)
            {
                Trace.Info($"{txt}");
                _worker?.ReportProgress(0, txt);
            }
            else
            {
                Trace.Fehler($"{txt}");
                _worker?.ReportProgress(-1, txt);
            }
        }
        /// <summary>
        /// An existing student gets the personal fields from the notification's student and Kvnr
        /// from the notification itself, is marked not deleted and takes this notification's Id and
        /// status. An unknown student gets a new GUID string Id, is added and saved at once. Either
        /// way meldung.Student ends up referring to the stored student.
        /// </summary>
        internal static void UpdateStudent(MeldungKrankenkasse meldung, eSMVContext context)
        {
            var student = StudentenRepository.FindStudent(meldung, context);

            if (student != null)
            {
                // Student aus der DB holen und alle veränderbaren Felder anpassen
                student.Nachname = meldung.Student.Nachname;
                student.Vorname = meldung.Student.Vorname;
                student.Vorsatzwort = meldung.Student.Vorsatzwort;
                student.Namenszusatz = meldung.Student.Namenszusatz;
                student.Geschlecht = meldung.Student.Geschlecht;
                student.Geburtsdatum = meldung.Student.Geburtsdatum;
                student.Krankenkasse = meldung.Student.Krankenkasse;
                student.Strasse = meldung.Student.Strasse;
                student.Hausnummer = meldung.Student.Hausnummer;
                student.Adresszusatz = meldung.Student.Adresszusatz;
                student.Plz = meldung.Student.Plz;
                student.Wohnort = meldung.Student.Wohnort;
                // IstVersichert changes only on Versicherungsstatus notifications: true when the
                // status is MeldungVersichert and it is not a cancellation.
                student.Kvnr = meldung.Kvnr;

                // IstVersichert: wird nur mit dem Wert der letzen Meldung gefüllt
                if (meldung.Meldegrund == eMeldegrund.Versicherungsstatus)
                    student.IstVersichert = meldung.Status == eStatus.MeldungVersichert && !meldung.IstStorno;
                student.IstGeloescht = false;
                student.LetzteMeldungId = meldung.Id;
                student.Status = meldung.Status;
                // Replacing the reference makes the notification point at the tracked entity
                // instead of the deserialized copy.
                meldung.Student = student;
            }
            else
            {
                // Student in der DB anlegen
                meldung.Student.Id = Guid.NewGuid().ToString();
                meldung.StudentId = meldung.Student.Id;
                meldung.Student.LetzteMeldungId = meldung.Id;
                meldung.Student.Status = meldung.Status;
                context.Students.Add(meldung.Student);
                // Saved immediately, so the new student stays stored even if saving the rest of
                // the file later fails.
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Only cancellations are handled. The target is found by insurer and StornoDatensatzId,
        /// then marked cancelled, and the student's data, insurance flag and status are rebuilt
        /// from the remaining valid notifications.
        /// </summary>
        internal static void MeldungStornieren(MeldungKrankenkasse meldung, eSMVContext context)
        {
            if (meldung.IstStorno)
            {
                var storniertePredicate = PredicateBuilder.New<MeldungKrankenkasse>(x =>
                    x.Krankenkasse == meldung.Krankenkasse
                    && x.DatensatzId == meldung.StornoDatensatzId);

                // erst im Context (bug an der Nahtstelle EF <-> Builder) danach in der DB
                var ursprungsmeldung = context.MeldungenKrankenkassen.Local.FirstOrDefault(storniertePredicate) ?? context.MeldungenKrankenkassen.FirstOrDefault(storniertePredicate);

                if (ursprungsmeldung != null)
                {
                    // Ursprüngliche
                    ursprungsmeldung.Status = eStatus.Storniert;
                    ursprungsmeldung.IstStorniert = true;
                    meldung.StornierteMeldung = ursprungsmeldung;

                    // Excludes the cancelled original, cancellations and cancelled notifications;
                    // the current cancellation is not yet saved, so it is not a candidate either.
                    var neuesteGueltigeMeldung = context.MeldungenKrankenkassen.Where(x => x.StudentId == meldung.Student.Id && x.Id != ursprungsmeldung.Id && x.IstStorno == false && x.IstStorniert == false)
                    .OrderByDescending(x => x.Zeitpunkt)
                    .FirstOrDefault();

                    // With no valid notification left, the student keeps the data UpdateStudent
                    // copied from the cancellation.
                    if (neuesteGueltigeMeldung != null)
                    {
                        meldung.Student.Krankenkasse = neuesteGueltigeMeldung.Krankenkasse;
                        meldung.Student.Nachname = neuesteGueltigeMeldung.Nachname;
                        meldung.Student.Vorname = neuesteGueltigeMeldung.Vorname;
                        meldung.Student.Vorsatzwort = neuesteGueltigeMeldung.Vorsatzwort;
                        meldung.Student.Namenszusatz = neuesteGueltigeMeldung.Namenszusatz;
                        meldung.Student.Geschlecht = neuesteGueltigeMeldung.Geschlecht;
                        meldung.Student.Geburtsdatum = neuesteGueltigeMeldung.Geburtsdatum;
                        meldung.Student.Krankenkasse = neuesteGueltigeMeldung.Krankenkasse;
                        meldung.Student.Strasse = neuesteGueltigeMeldung.Strasse;
                        meldung.Student.Hausnummer = neuesteGueltigeMeldung.Hausnummer;
                        meldung.Student.Adresszusatz = neuesteGueltigeMeldung.Adresszusatz;
                        meldung.Student.Plz = neuesteGueltigeMeldung.Plz;
                        meldung.Student.Wohnort = neuesteGueltigeMeldung.Wohnort;
                        meldung.Student.Kvnr = neuesteGueltigeMeldung.Kvnr;
                    }

                    // Status der Meldung mit der neusten Meldung füllen              
                    var letzteVersicherungsmeldung = context.MeldungenKrankenkassen.Where(x => x.StudentId == meldung.Student.Id && x.Id != ursprungsmeldung.Id && x.IstStorno == false && x.IstStorniert == false && x.Meldegrund == eMeldegrund.Versicherungsstatus)
                        .OrderByDescending(x => x.Zeitpunkt)
                        .FirstOrDefault();

                    // False when no such notification exists or its MeldegrundWert differs from
                    // the constant.
                    meldung.Student.IstVersichert = letzteVersicherungsmeldung?.MeldegrundWert?.Equals(Constant.MELDEGRUND_ISTVERSICHERT) == true;

                    meldung.Student.Status = StudentenRepository.GetLetzterStatus(meldung.Student, context, new HashSet<string>(){ursprungsmeldung.Id});
                }
                else
                {
                    // The cancellation is still stored, without a link to an original and with the
                    // student as UpdateStudent left it.
                    Trace.Warnung($"Die zu stornierende Meldung der Stornomeldung '{meldung.DatensatzId}' wurde nicht gefunden.");
                }
            }
        }
    }
}
