/*
 * Rebuilds the database from a directory of university (SMV) and health-insurer (SMK) files.
 * Import empties the database, then routes each file by type to a reader that validates it, parses
 * it and stores it with its reports in a fresh context per file. Each report is checked for
 * duplicates, linked to a new or known student and, if it cancels an earlier report, tied to that
 * report. Files that fail are counted and copied to the error directory, and the run ends with an
 * exception naming the count.
 */
namespace UI.Business;

using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

using LinqKit;

using UI.EF;
using UI.Models;
using UI.Services;

using Norbemex.Smv;
using Norbemex.Smv.Crosscutting.Models;
using Norbemex.Smv.Verfahren;

public class DatenbankImport
{
    /// <summary>
    /// Set at the start of Import so that Log can report progress without a worker parameter; being
    /// static, it holds the worker of the most recent call.
    /// </summary>
    private static BackgroundWorker? _worker;

    public static void Import(BackgroundWorker worker, string dir)
    {
        _worker = worker;

        if (String.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            throw new SmvException($"Das Verzeichnis '{dir}' wurde nicht gefunden");

        // Both extensionless and .xml files are found, and the search covers all subdirectories;
        // files in a directory whose path contains "eXTra" are dropped.
        string[] searchMask = ["?SMK*.", "?SMV*.", "?SMK*.xml", "?SMV*.xml"];
        var dirInfo = new DirectoryInfo(dir);

        var listeDateien = searchMask
                            .SelectMany(ext => dirInfo.GetFiles(ext, SearchOption.AllDirectories)
                                                      .Where(x => x.DirectoryName != null
                                                               && !x.DirectoryName.Contains("eXTra")))
                            .OrderBy(x => x.CreationTime)     // Verarbeitung in der Reihenfolge der SMKs, damit die Besonderheiten bei der Meldereihenfolge abgefangen werden
                            .ThenBy(x => x.Name);             // Reihenfolge für den gleichen Zeitpunkt

        // The query is deferred, so counting it here lists the directories once, and the foreach
        // below lists them again.
        var countDateien = listeDateien.Count();
        var fehlerAnzahl = 0;

        worker?.ReportProgress(0, "Lösche Datenbank");
        // Runs after the progress message announcing the deletion and before any file is read, so
        // every file is imported into an emptied database.
        eSMVContext.Reset();

        worker?.ReportProgress(0, "Bereinige Fehlerverzeichnis");
        Directory.CreateDirectory(Settings.Dakota.DirImportFehler);
        Funktionen.BereinigeVerzeichnis(Settings.Dakota.DirImportFehler, false);

        worker?.ReportProgress(0, "Importieren...");
        // Sends the total file count with this progress object; the per-file reports below then
        // send the running number 1, 2, ... n.
        worker?.ReportProgress(countDateien, new Fortschritt(true, true, false));

        var count = 0;
        foreach (var fileInfo in listeDateien)
        {
            // A failure in one file is caught here, so the remaining files are still imported.
            try
            {
                // Fortschritt
                worker?.ReportProgress(++count, new Fortschritt(true, false, false));

                // Die Transfernummer aus dem Dateinamen wird nur für die Berechnung des korrekten Datums bei storniereten Meldungen benötigt, daher hier ohne.
                if (SmvReader.IstMeldungKrankenkasse(fileInfo.FullName))
                {
                    Trace.Info("Validiere Datei " + fileInfo.FullName);
                    var lineErrors = SmkReader.IsValid(fileInfo.FullName);
                    if (lineErrors.Count > 0)
                    {
                        fehlerAnzahl++;
                        Log($"Parserfehler für Datei '{fileInfo.FullName}'{Environment.NewLine}{String.Join(Environment.NewLine, lineErrors)}", true);
                        KopiereInFehlerVerzeichnis(fileInfo);
                        continue;
                    }

                    LeseKvSendung(fileInfo.FullName);  // Krankenversicherung
                }
                else
                {
                    Trace.Info("Validiere Datei " + fileInfo.FullName);
                    var lineErrors = SmvReader.IsValid(fileInfo.FullName);
                    if (lineErrors.Count > 0)
                    {
                        fehlerAnzahl++;
                        Log($"Parserfehler für Datei '{fileInfo.FullName}'{Environment.NewLine}{String.Join(Environment.NewLine, lineErrors)}", true);
                        KopiereInFehlerVerzeichnis(fileInfo);
                        continue;
                    }

                    LeseHsSendung(fileInfo.FullName);
                }
            }
            catch (Exception ex)
            {
                fehlerAnzahl++;
                Trace.Fehler($"Fehler für Datei '{fileInfo.Name}'{Environment.NewLine}{ex}");
                // Errors are reported with progress value -1, the same code Log uses for errors.
                worker?.ReportProgress(-1, $"Fehler für Datei '{fileInfo.Name}'{Environment.NewLine}{ex.Message}");
                KopiereInFehlerVerzeichnis(fileInfo);
            }
        }

        // Runs even when files failed, so the files that were imported keep their status before
        // the error count is thrown; for example, with 3 failed files the message reads "3 Dateien
        // ...".
        eSMVContext.SetzeImportStatus();

        // Dateien mit Fehlern melden
        if (fehlerAnzahl > 0)
            throw new SmvException($"{fehlerAnzahl} Dateien wurden in das Verzeichnis '{Settings.Dakota.DirImportFehler}' kopiert.");
    }

    /// <summary>
    /// The subfolder is dropped, so the target is keyed by file name alone; a later bad file of
    /// the same name replaces the earlier one.
    /// </summary>
    private static void KopiereInFehlerVerzeichnis(FileInfo datei)
    {
        var fileNameBad = Path.Combine(Settings.Dakota.DirImportFehler, datei.Name);
        File.Copy(datei.FullName, fileNameBad, true);
    }

    /// <summary>
    /// Info messages go to the worker with progress value 0, errors with -1, so the UI can tell
    /// them apart.
    /// </summary>
    private static void Log(string txt, bool istFehler = false)
    {
        if (!istFehler)
        {
            Trace.Info(txt);
            _worker?.ReportProgress(0, txt);
            return;
        }
        Trace.Fehler(txt);
        _worker?.ReportProgress(-1, txt);
    }

    #region Meldungen von den Hochschulen

    /// <summary>
    /// Transfer number, procedure and version come from the file name through DateiInfo, not from
    /// the file content.
    /// </summary>
    private static void LeseHsSendung(string datei)
    {
        using var dbContext = new eSMVContext();

        var datName = Path.GetFileName(datei);
        var dateiInfo = new DateiInfo(datName);
        var sendung = SmvReader.Read(datei);
        sendung.Verfahren = dateiInfo.Verfahren;
        sendung.Version = dateiInfo.Version;
        sendung.Transfernummer = dateiInfo.TransfernummerAsString;

        dbContext.UpdateTransfernummer(dateiInfo.Verfahren, dateiInfo.Transfernummer);

        // The duplicate check queries the database, so reports saved by earlier files, or by the
        // saves inside UpdateStudent, are skipped.
        foreach (var meldung in sendung.MeldungenAsEnumerable)
        {
            // Doppelte Meldungen nicht aufnehmen !
            if (dbContext.MeldungenHochschule.Any(x => x.Krankenkasse == meldung.Krankenkasse
                                                  && x.DatensatzId == meldung.DatensatzId
                                                  && x.Zeitpunkt == meldung.Zeitpunkt))
            {
                Trace.Warnung($"Die Meldung der Datei '{datName}' mit Zeitpunkt={meldung.Zeitpunkt}, Krankenkasse={meldung.Krankenkasse}, DatensatzId={meldung.DatensatzId} ist bereits vorhanden");
                continue;
            }

            // The student is linked before the cancellation is resolved, because MeldungStornieren
            // reads meldung.Student.Id to find the student's other reports.
            UpdateStudent(meldung, dbContext);
            MeldungStornieren(meldung, dbContext);
            sendung.MeldungenHochschule.Add(meldung);
        }

        dbContext.SendungenHochschule.Add(sendung);
        // Dateifolgenummer must be set: if it is null, .Value throws, and Import's catch copies
        // the file to the error directory.
        dbContext.UpdateDateifolgenummer(dateiInfo.Verfahren, sendung.Dav, sendung.Dateifolgenummer.Value);

        // One save per file stores the shipment, its reports and the updated numbers together.
        dbContext.SaveChanges();
    }

    #endregion

    #region Meldungen von den Krankenkassen

    private static void LeseKvSendung(string datei)
    {
        var datName = Path.GetFileName(datei);
        var dateiInfo = new DateiInfo(datName);
        var sendung = SmkReader.Read(datei);
        sendung.Verfahren = dateiInfo.Verfahren;
        sendung.Version = dateiInfo.Version;
        sendung.Transfernummer = dateiInfo.TransfernummerAsString;

        using var dbContext = new eSMVContext();

        // A file carrying a processing result is stored as a shipment without reports; only files
        // without one have their reports read.
        if (sendung.Verarbeitungsergebnis != null)
            // SMVK
            Trace.Info($"Datei {datName} enthält ein Verarbeitungsergebnis");
        else
        {
            // SMKK
            Trace.Info($"Datei {datName} enthält {sendung.MeldungenAsEnumerable.Count()} Meldungen");

            // Uses the same duplicate key (insurer, record id, time) as the university path, but
            // the student and cancellation steps are Datenabruf's counterparts.
            foreach (var meldung in sendung.MeldungenAsEnumerable)
            {
                // Doppelte Meldungen nicht aufnehmen !
                if (dbContext.MeldungenKrankenkassen.Any(x => x.Krankenkasse == meldung.Krankenkasse
                                                           && x.DatensatzId == meldung.DatensatzId
                                                           && x.Zeitpunkt == meldung.Zeitpunkt))
                {
                    Trace.Warnung($"Die Meldung der Datei '{datName}' mit Zeitpunkt={meldung.Zeitpunkt}, Krankenkasse={meldung.Krankenkasse}, DatensatzId={meldung.DatensatzId} ist bereits vorhanden");
                    continue;
                }
                Datenabruf.UpdateStudent(meldung, dbContext);
                Datenabruf.MeldungStornieren(meldung, dbContext);
                sendung.MeldungenKrankenkasse.Add(meldung);
            }
        }
        dbContext.SendungenKrankenkasse.Add(sendung);
        dbContext.SaveChanges();
    }

    #endregion

    #region Stammdaten

    /// <summary>
    /// Students are found as Datenabruf finds them (Kvnr, else name and birth date); for a known
    /// student the incoming student data is replaced by the stored entity.
    /// </summary>
    private static void UpdateStudent(MeldungHochschule meldung, eSMVContext context)
    {
        var student = StudentenRepository.FindStudent(meldung, context);
        if (student != null)
        {
            // The student's last insurer report is marked as edited now; it is tracked, so the
            // change is written by the next SaveChanges.
            var meldungKk = context.MeldungenKrankenkassen.FirstOrDefault(x => x.Id.Equals(student.LetzteMeldungId));
            if (meldungKk != null)
                meldungKk.DatumBearbeitung = DateTime.Now;
            meldung.Student = student;
            SetStudentStatus(meldung);
            return;
        }
        // A fresh GUID is used as the key because the incoming student has none, and StudentId is
        // set to match.
        meldung.Student.Id = Guid.NewGuid().ToString();    // Eindeutige ID für den Studenten
        meldung.StudentId = meldung.Student.Id;
        // The status is set before Add, so the dates are included when the student is saved.
        SetStudentStatus(meldung);
        context.Students.Add(meldung.Student);
        // Saved at once, so that the lookup of a second notification in the same file finds the
        // student.
        context.SaveChanges();
    }

    /// <summary>
    /// Only start and end of study change the dates; any other reason leaves the student as it is.
    /// A cancellation clears the dates, so cancelling a BeginnStudium report sets
    /// DatumBeginnSemester and DatumEinschreibung to null.
    /// </summary>
    private static void SetStudentStatus(MeldungHochschule meldung)
    {
        switch (meldung.Meldegrund)
        {
            case eMeldegrund.BeginnStudium:
                meldung.Student.DatumBeginnSemester = meldung.IstStorno ? null : meldung.DatumSemester;
                meldung.Student.DatumEinschreibung = meldung.IstStorno ? null : meldung.DatumTag;
                break;

            case eMeldegrund.EndeStudium:
                meldung.Student.DatumEndeSemester = meldung.IstStorno ? null : meldung.DatumSemester;
                meldung.Student.DatumExmatrikulation = meldung.IstStorno ? null : meldung.DatumTag;
                break;
        }
    }

    /// <summary>
    /// Reports that are not cancellations pass through unchanged.
    /// </summary>
    private static void MeldungStornieren(MeldungHochschule meldung, eSMVContext context)
    {
        if (meldung.IstStorno)
        {
            // LinqKit lets the same predicate be used on the in-memory Local set and in the
            // database query.
            var predicate = PredicateBuilder.New<MeldungHochschule>
                ( x => x.DatensatzId == meldung.StornoDatensatzId);

            // Zu stornierende Meldung ermitteln. Zuerst im lokalem Speicher vom DBContext nach der Meldung suchen, da
            // während der Verarbeitung noch nicht alle Entitäten comitted sind
            var ursprungsmeldung = context.MeldungenHochschule.Local.FirstOrDefault(predicate)
                                 ?? context.MeldungenHochschule.FirstOrDefault(predicate);

            if (ursprungsmeldung != null)
            {
                meldung.StornierteMeldung = ursprungsmeldung;
                // 20230310: Die KrankenkassenId aus der ursprünglichen Meldung ins Studenten-Objekt kopieren
                //           Dies ist für den Export der letzten Immatrikulation beim Stornieren der Exmatrikulation notwendig.
                if (meldung.Meldegrund == eMeldegrund.EndeStudium)
                {
                    // Newest report of the student other than the cancelled one that is neither a
                    // cancellation nor cancelled; if none exists the insurer stays as it is.
                    var letzteMeldung = context.MeldungenHochschule
                                               .Where(x => x.StudentId == meldung.Student.Id
                                                        && x.DatensatzId != ursprungsmeldung.DatensatzId
                                                        && x.IstStorno == false
                                                        && x.Status != eStatus.Storniert)
                                               .OrderByDescending(x => x.Zeitpunkt)
                                               .FirstOrDefault();
                    // If no such report exists, the student keeps the insurer they already have.
                    if (letzteMeldung != null)
                        meldung.Student.Krankenkasse = letzteMeldung.Krankenkasse;
                }
            }
            else
                Trace.Warnung($"Die zu stornierende Meldung der Stornomeldung '{meldung.DatensatzId}' wurde nicht gefunden.");
        }
    }

    #endregion
}
