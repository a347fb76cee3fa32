/*
 * Provides debug and test actions: a status request, a reload, a full reset of the local database
 * and output directories, a master-data file import, and bulk generation of random students with
 * their reports. Each command property builds a new DelegateCommand on every read and forwards to
 * a private method. Long-running work runs in a DialogFortschritt, whose work delegate receives a
 * BackgroundWorker for progress and cancellation. After the dialog closes, OnDataChanged is
 * called. The static Random is shared by every random helper, static or not.
 */
using Norbemex.Smv;
using Norbemex.Smv.Crosscutting.Models;
using GUI.Business;
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using UI.Business;
using UI.Commands;
using UI.EF;
using UI.Models;
using UI.Services;
using UI.Views;

namespace UI.ViewModels;

/// <summary>
/// ViewModel für Tests und Debug
/// </summary>
public class ViewModelTest : ViewModelBase
{
    private static Random random = new();

    /// <summary>
    /// Set by Test from the command parameter and readable from elsewhere in the assembly.
    /// </summary>
    internal static eDebugButton DebugButton;

    /// <summary>
    /// Re-entry guard for ImportStammdatendatei; the finally block always clears it, even when the
    /// import throws.
    /// </summary>
    private bool istImportBeitragssatzdateiBusy;

    /// <summary>
    /// Statusanfrage
    /// </summary>
    public ICommand CommandStatusanfrage => new DelegateCommand(x =>
                {
                    // A null worker means no progress dialog, and the call runs directly on the
                    // calling thread. The return value is ignored, so OnDataChanged is not called
                    // here.
                    Datenabruf.Statusanfrage(null);
                });

    /// <summary>
    /// Aktualisieren
    /// </summary>
    public ICommand CommandReload => new DelegateCommand(x => Refresh());

    /// <summary>
    /// Zurücksetzen
    /// </summary>
    public ICommand CommandReset => new DelegateCommand(x => Reset());

    /// <summary>
    /// Importiere Beitragssatzdatei
    /// </summary>
    public ICommand CommandImport => new DelegateCommand(x => ImportStammdatendatei());

    /// <summary>
    /// Testdaten erzeugen
    /// </summary>
    public ICommand CommandBigData => new DelegateCommand(x => GeneriereTestdaten());

    /// <summary>
    /// Test
    /// </summary>
    public ICommand CommandTest => new DelegateCommand(x => Test(x));

    private void Test(object x)
    {
        // Unboxing cast: the parameter must be a boxed eDebugButton, otherwise it throws before
        // any work starts.
        DebugButton = (eDebugButton)x;

        // Captured by the closure, written on the worker thread and read only after ShowDialog has
        // returned.
        bool istNeueDaten = false;
        var dialogView = new DialogFortschritt("Daten abrufen", istAbbrechenErlaubt: true);
        dialogView.IstAutomatischSchliessen = false;
        dialogView.SetDoWorkMethod((worker, o) =>
        {
            istNeueDaten = Datenabruf.Statusanfrage(worker as BackgroundWorker);
        });
        dialogView.ShowDialog();

        // A request that returns new data or fails (Fehler set) triggers OnDataChanged. A
        // cancelled or empty run without an error does not.
        if (istNeueDaten || dialogView.Fehler is not null)
        {
            OnDataChanged();
        }
    }

    private void ImportStammdatendatei()
    {
        if (istImportBeitragssatzdateiBusy) return;
        try
        {
            istImportBeitragssatzdateiBusy = true;
            var stammdaten = new StammdatenImport().GetStammdaten(Settings.ProgrammSettings.UriBeitragssatzdatei);
            // The database import runs only when the downloaded file name differs from the last
            // recorded one. A repeat of the same file only refreshes the timestamp below, and a
            // null result records neither name nor import.
            if (stammdaten is not null && !stammdaten.Stammdatendatei.Dateiname.Equals(Settings.EditSettings.ImportBeitragssatzdatei.Dateiname))
            {
                eSMVContext.ImportRoutingKasseDav(stammdaten);
                Trace.Info("Aktualisiere Stammdatendatei");
            }
            // Set on every run that gets this far, whether or not anything was imported.
            Settings.EditSettings.ImportBeitragssatzdatei.LetzteAusfuehrung = DateTime.Now;
            if (stammdaten is not null)
            {
                Settings.EditSettings.ImportBeitragssatzdatei.Dateiname = stammdaten.Stammdatendatei.Dateiname;
            }
            // Persists the timestamp and file name. Exceptions from the import skip this line and
            // propagate after the finally block.
            Settings.Save();
        }
        finally
        {
            istImportBeitragssatzdateiBusy = false;
        }
    }

    private void Refresh()
    {
        OnDataChanged();
    }

    /// <summary>
    /// Clears the database, output subdirectories and the current working directory. It then resets
    /// the processing singleton, which must be a VerarbeitungMock or the cast throws
    /// InvalidCastException.
    /// </summary>
    private void Reset()
    {
        eSMVContext.Reset();
        // Every subdirectory is deleted recursively unless its full path ends with "Archiv"; the
        // parallel ForAll lets the deletions run concurrently.
        Directory.GetDirectories(Settings.Dakota.DirAusgang)
            .Where(x => !x.EndsWith("Archiv"))
            .AsParallel()
            .ForAll(x => Directory.Delete(x, true));
        Funktionen.BereinigeVerzeichnis(Settings.ProgrammSettings.VerzeichnisAktuell, true);
        ((VerarbeitungMock)SingletonVerarbeitung.Get()).Reset();
    }

    public static int AuswahlVersandbestaetigung { get; set; }

    /// <summary>
    /// Import/ Testdaten erzeugen
    /// </summary>
    private void GeneriereTestdaten()
    {
        // Runs Reset first, so generated data replaces whatever was stored before.
        Reset();

        var dialogView = new DialogFortschritt("Test");
        dialogView.SetDoWorkMethod((w, o) =>
        {
            var worker = w as BackgroundWorker;
            // A report flagged istMaximum sets the progress bar's maximum to 50000, the loop count
            // below.
            worker.ReportProgress(50000, new Fortschritt(istMain: true, istMaximum: true, istEndlos: false));

            using var context = new eSMVContext();
            context.Database.ExecuteSqlRaw("pragma journal_mode = OFF");
            for (int i = 0; i < 50000; i++)
            {
                // A cancelled run returns without the final SaveChanges, so students added since
                // the last batch save are lost. Earlier batches stay in the database.
                if (worker.CancellationPending)
                {
                    return;
                }

                worker.ReportProgress(i, new Fortschritt(istMain: true, istMaximum: false, istEndlos: false));

                // Kvnr is the loop index zero-padded to nine digits, e.g. i = 42 gives
                // "A000000042". IstVersichert is false for every tenth student (i = 0, 10, 20, …).
                Student student = new()
                {
                    Id = Guid.NewGuid().ToString(),
                    Nachname = RandomString(10),
                    Vorname = RandomString(10),
                    Vorsatzwort = RandomString(5),
                    Namenszusatz = RandomString(5),
                    Geschlecht = RandomString(1),
                    Geburtsdatum = RandomDate(),
                    Krankenkasse = RandomKrankenkasse(context),
                    Kvnr = $"A{i.ToString().PadLeft(9, '0')}",
                    Strasse = RandomString(20),
                    Hausnummer = RandomString(2),
                    Adresszusatz = RandomString(2),
                    Plz = RandomString(5),
                    Wohnort = RandomString(20),
                    DatumEinschreibung = RandomDate(),
                    DatumExmatrikulation = RandomDate(),
                    DatumEndeSemester = RandomDate(),
                    DatumBeginnSemester = RandomDate(),
                    DatumErstellung = RandomDate(),
                    IstVersichert = i % 10 != 0
                };

                // Every thirtieth student, starting with i = 0, is marked deleted.
                if (i % 30 == 0)
                {
                    student.IstGeloescht = true;
                    student.DatumGeloescht = RandomDate();
                }

                SendungKrankenkasse sendung = new()
                {
                    VersionSendungHeader = "0"
                };

                // Meldungen anlegen
                for (int m = 0; m < 10; m++)
                {
                    // Each student gets ten insurer reports, collected in one shipment, and ten
                    // university reports. Over the whole run this makes 500,000 of each.
                    var mk = NewMeldungKrankenkasse(student);
                    mk.Zeitpunkt = DateTime.Now;
                    sendung.MeldungenKrankenkasse.Add(mk);
                    var mh = NewMeldungHochschule(student);
                    mh.Zeitpunkt = DateTime.Now;
                    student.MeldungenHochschule.Add(mh);
                }

                context.SendungenKrankenkasse.Add(sendung);
                context.Students.Add(student);

                // Saves at i = 0, 10000, 20000, 30000 and 40000. The final SaveChanges after the
                // loop writes the rest.
                if (i % 10000 == 0)
                {
                    context.SaveChanges();
                }
            }
            context.SaveChanges();
        });
        dialogView.ShowDialog();
        // Called even after cancellation, so the partially generated data is shown.
        OnDataChanged();
    }

    private MeldungKrankenkasse NewMeldungKrankenkasse(Student student) => new()
    {
        StudentId = student.Id,
        DatensatzId = Guid.NewGuid().ToString(),
        SendungId = Guid.NewGuid().ToString(),
        Hochschulnummer = Settings.ProgrammSettings.Hochschulnummer,
        Krankenkasse = student.Krankenkasse,
        Meldegrund = RandomGrundKK(),
        Nachname = student.Nachname,
        Vorname = student.Vorname,
        Vorsatzwort = student.Vorsatzwort,
        Namenszusatz = student.Namenszusatz,
        Geschlecht = student.Geschlecht,
        Geburtsdatum = student.Geburtsdatum,
        Kvnr = student.Kvnr,
        Strasse = student.Strasse,
        Hausnummer = student.Hausnummer,
        Adresszusatz = student.Adresszusatz,
        Plz = student.Plz,
        Wohnort = student.Wohnort
    };

    /// <summary>
    /// random.Next(0, 4) yields 0–3, so each of the four reasons is equally likely.
    /// </summary>
    private eMeldegrund RandomGrundKK() => new eMeldegrund[] { eMeldegrund.Krankenkassenwechsel, eMeldegrund.ZahlungsverzugLiegtVor, eMeldegrund.Versicherungsstatus, eMeldegrund.ZahlungsverzugLiegtNichtVor }[random.Next(0, 4)];

    private MeldungHochschule NewMeldungHochschule(Student student)
    {
        // random.Next(1, 3) yields 1 or 2, giving an even split between BeginnStudium and
        // EndeStudium.
        var meldeAuswahl = new MeldeAuswahl
        {
            DatumSemester = RandomNotNullDate(),
            DatumTag = RandomNotNullDate(),
            Grund = random.Next(1, 3) == 1 ? eMeldegrund.BeginnStudium : eMeldegrund.EndeStudium
        };
        var m = new MeldungHochschule(DateTime.Now, meldeAuswahl, student);
        m.Status = RandomStatusHS();
        return m;
    }

    private eStatus RandomStatusHS() => new eStatus[] { eStatus.Erstellt, eStatus.Versendet, eStatus.VerarbeitungErfolg, eStatus.VerarbeitungFehler, eStatus.Storniert }[random.Next(0, 5)];

    /// <summary>
    /// Runs a count and a skip query against the database for each call, i.e. once per generated
    /// student. If there are no insurers, Next(0, 0) returns 0 and First throws.
    /// </summary>
    private string RandomKrankenkasse(eSMVContext context)
    {
        var count = context.Krankenkassen.Count();
        var kasse = context.Krankenkassen.Skip(random.Next(0, count)).First();
        return kasse.Betriebsnummer;
    }

    private static string RandomString(int length)
    {
        // Picks length uppercase letters independently; for example, length 3 could give "QZB".
        return new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyz", length)
            .Select(s => s[random.Next(s.Length)]).ToArray()).ToUpperInvariant();
    }

    private static DateTime RandomNotNullDate()
    {
        // Upper bounds are exclusive: years 2000–9998, days 1–27. Every month is therefore valid,
        // including February.
        var year = random.Next(2000, 9999);
        var month = random.Next(1, 13);
        var day = random.Next(1, 28);
        return new DateTime(year, month, day);
    }

    private static DateTime? RandomDate()
    {
        // Next(0, 100) yields 0–99, and 0, 30, 60 and 90 give null, so about 4 % of dates are
        // null.
        if (random.Next(0, 100) % 30 == 0)
        {
            return null;
        }
        var year = random.Next(2000, 9999);
        var month = random.Next(1, 13);
        var day = random.Next(1, 28);
        return new DateTime(year, month, day);
    }
}
