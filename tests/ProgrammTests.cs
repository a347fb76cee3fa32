/*
 * Runs the program's business classes against a real database and the configured external program,
 * checking what reaches the database. The static constructor writes the settings once. Each test
 * then reloads them, re-creates the processing singleton and gets a new database, so the tests
 * share a root directory but no rows. Tests create students and reports through
 * StudentenRepository, send or fetch them through Versand, Datenabruf or DatenbankImport, and read
 * the results back through fresh eSMVContext instances. That way they see stored values, not
 * objects held in memory.
 */
using System.Reflection;
using System.Text.Json;
using GUI.Business;
using Microsoft.EntityFrameworkCore;
using Norbemex.Smv.Crosscutting.Models;
using Norbemex.Smv.Verfahren;
using UI;
using UI.Business;
using UI.EF;
using UI.Models;
using UI.Services;
using UI.ViewModels;
using Xunit;

namespace Norbemex.Smv.Tests;

/// <summary>
/// The program's own classes (UI), started as the program starts them: appsettings.json beside it,
/// editsettings.json in the data directory, the dakota stand-in, a database made by MigrationSqlite.
/// </summary>
public class ProgrammTests
{
    /// <summary>
    /// Versand and Datenabruf keep the Verarbeitung of their first use, as the program does for its whole run,
    /// so all tests share one data directory and one dakota.
    /// </summary>
    private static readonly string wurzel = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The begin-of-study selection that several tests reuse; its DatumTag is the day the tests
    /// expect to see as the student's DatumEinschreibung.
    /// </summary>
    private static readonly MeldeAuswahl Beginn = new() { Grund = eMeldegrund.BeginnStudium, DatumSemester = new DateTime(2026, 10, 1), DatumTag = new DateTime(2026, 9, 15) };

    /// <summary>
    /// Runs once before the first instance, so appsettings.json and editsettings.json exist before
    /// any Settings.Load in Starten.
    /// </summary>
    static ProgrammTests()
    {
        // VerarbeitungTests.Dakota prepares the program under wurzel and returns its executable
        // path, which becomes DakotaProgramm below.
        var exe = VerarbeitungTests.Dakota(wurzel);
        var daten = Directory.CreateDirectory(Path.Combine(wurzel, "eSMV")).FullName;
        // editsettings.json is taken from the folder above Testdaten and placed in the data
        // directory the settings name.
        File.Copy(Path.Combine(Umgebung.Ordner("Testdaten"), "..", "editsettings.json"), Path.Combine(daten, "editsettings.json"));
        // Written beside the test assembly, where Settings.Load reads it; DakotaSystem lies under
        // wurzel/ProgramData, the same tree whose Warteschlange folder
        // Statusanfrage_SpeichertMeldungenUndStatus fills.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), JsonSerializer.Serialize(new ProgrammSettings
        {
            Hochschulnummer = "12345678", Datenverzeichnis = daten, DakotaProgramm = exe, DakotaSystem = Path.Combine(wurzel, "ProgramData", "System"),
            Verfahren = "TSMV", VersionVerfahren = "0"
        }));
    }

    /// <summary>
    /// Connection string of this test's database, kept so the debug-mode test can point eSMVContext
    /// back at it after a restart.
    /// </summary>
    private readonly string datenbank;

    public ProgrammTests()
    {
        // Starting again in every constructor undoes changes a previous test made to Settings or
        // to the singleton.
        Starten();
        datenbank = DatenbankTests.NeueDatenbank();
    }

    /// <summary>
    /// What the program does at start: the settings, then its one Verarbeitung.
    /// </summary>
    private static void Starten()
    {
        // The order matters: Init takes Settings.Dakota, which exists only after Load.
        Settings.Load();
        SingletonVerarbeitung.Init(Settings.Dakota);
    }

    /// <summary>
    /// Stores the student through the repository, as the program does, and returns the same
    /// instance, whose Id the tests use afterwards.
    /// </summary>
    private static Student Student(string nachname, string? kvnr, string kasse)
    {
        var student = new Student { Nachname = nachname, Vorname = "Eva", Geburtsdatum = new DateTime(2001, 2, 3), Kvnr = kvnr, Krankenkasse = kasse };
        StudentenRepository.ErstelleStudent(student);
        return student;
    }

    /// <summary>
    /// Reads the student again in a new context so a repository call gets the stored state, not the
    /// instance created earlier; the ! assumes the row exists.
    /// </summary>
    private static Student Neu(Student student)
    {
        using var context = new eSMVContext();
        return context.Students.Find(student.Id)!;
    }

    /// <summary>
    /// What a list view loads, as it loads it (Reload runs on a background task in the program).
    /// </summary>
    private static T Geladen<T>(T viewModel) where T : ViewModelBase
    {
        // Calls the non-public Reload synchronously through reflection so the loaded lists can be
        // read at once; if Reload is renamed, GetMethod gives null and the call throws.
        typeof(T).GetMethod("Reload", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewModel, null);
        return viewModel;
    }

    /// <summary>
    /// Adds an insurer and a routing to an acceptance office with an early GueltigAb and no end, so
    /// Versand finds a DAV for students of that insurer.
    /// </summary>
    private static void Routing(string kasse, string dav)
    {
        using var context = new eSMVContext();
        context.Krankenkassen.Add(new Krankenkasse { Betriebsnummer = kasse, Bezeichnung = "Kasse " + kasse });
        context.RoutingKasseDavs.Add(new UI.EF.RoutingKasseDav { Kasse = kasse, Dav = dav, GueltigAb = new DateTime(2020, 1, 1) });
        context.SaveChanges();
    }

    [Fact]
    public void Immatrikulieren_UndKorrektur()
    {
        // Both students have the same insurer; b has no KVNR.
        var (a, b) = (Student("Muster", "A123456789", "10000001"), Student("Beispiel", null, "10000001"));
        Assert.True(StudentenRepository.ErstelleMeldung(Beginn, [a, b]));
        // An EndeStudium request for b is expected to return false and store nothing, because the
        // next assertion finds only BeginnStudium reports.
        Assert.False(StudentenRepository.ErstelleMeldung(new MeldeAuswahl { Grund = eMeldegrund.EndeStudium }, [Neu(b)]));
        using (var context = new eSMVContext())
        {
            var meldungen = context.MeldungenHochschule.ToList();
            Assert.All(meldungen, m => Assert.Equal((eMeldegrund.BeginnStudium, eStatus.Erstellt, Beginn.DatumTag, Beginn.DatumSemester), (m.Meldegrund, m.Status, m.DatumTag, m.DatumSemester)));
            // Sorted IDs must match, so each student has exactly one report.
            Assert.Equal(new[] { a.Id, b.Id }.Order(), meldungen.Select(m => m.StudentId!).Order());
            var gesendet = meldungen.Single(m => m.StudentId == a.Id);
            // Marks a's report as sent and lets Versand.UpdateStudent carry that status to the
            // student before saving, as a completed send would.
            gesendet.Status = eStatus.Versendet;
            Versand.UpdateStudent(gesendet, context);
            context.SaveChanges();
        }

        // Asking again for a, now with a later DatumTag, is expected to leave the sent report in
        // place and add a storno of it plus a correction.
        Assert.True(StudentenRepository.ErstelleMeldung(new MeldeAuswahl { Grund = eMeldegrund.BeginnStudium, DatumSemester = Beginn.DatumSemester, DatumTag = new DateTime(2026, 9, 20) }, [Neu(a)]));

        using (var context = new eSMVContext())
        {
            var meldungen = context.MeldungenHochschule.Where(m => m.StudentId == a.Id).ToList();
            var original = meldungen.Single(m => m.Status == eStatus.Versendet);
            var storno = meldungen.Single(m => m.IstStorno);
            var korrektur = meldungen.Single(m => m.IstKorrektur);
            // The storno keeps the old DatumTag and points at the original through
            // StornoDatensatzId; the correction points through KorrekturDatensatzId and carries
            // the new day.
            Assert.Equal((eStatus.Erstellt, original.DatensatzId, Beginn.DatumTag), (storno.Status, storno.StornoDatensatzId, storno.DatumTag));
            Assert.Equal((eStatus.Erstellt, original.DatensatzId, new DateTime(2026, 9, 20)), (korrektur.Status, korrektur.KorrekturDatensatzId, korrektur.DatumTag));
            // The storno's Zeitpunkt must come before the correction's, so the two reports stay in
            // that order when sorted by time.
            Assert.True(storno.Zeitpunkt < korrektur.Zeitpunkt);
            Assert.Equal(eStatus.Erstellt, context.Students.Find(a.Id)!.Status);
        }
    }

    [Fact]
    public void Senden_JeAnnahmestelleEineDatei_DannStornoMitDenNaechstenNummern()
    {
        // Two insurers routed to two different DAVs, so one send must produce two files.
        Routing("10000001", "87654321");
        Routing("10000002", "87654322");
        var (a, b) = (Student("Muster", "A123456789", "10000001"), Student("Beispiel", null, "10000002"));
        StudentenRepository.ErstelleMeldung(Beginn, [a, b]);

        // Sends exactly what the send view lists after loading. The expected result is one Sendung
        // per DAV: 87654321 gets Transfernummer 001 and 87654322 gets 002, so that number runs
        // across all files, while Dateifolgenummer starts at 1 for each DAV.
        Versand.SendeMeldungen(Geladen(new ViewModelVersand()).MeldungenHochschule, null!);

        using (var context = new eSMVContext())
        {
            var sendungen = context.SendungenHochschule.OrderBy(x => x.Dav).ToList();
            Assert.Equal([("87654321", "001", 1), ("87654322", "002", 1)], sendungen.Select(x => (x.Dav!, x.Transfernummer!, x.Dateifolgenummer!.Value)));
            Assert.All(sendungen, x => Assert.NotNull(x.ResponseId));
            Assert.All(context.MeldungenHochschule, m => Assert.Equal(eStatus.Versendet, m.Status));
            // Sending sets each student to Versendet and copies the report's DatumTag into
            // DatumEinschreibung.
            Assert.All(context.Students, x => Assert.Equal((eStatus.Versendet, Beginn.DatumTag), (x.Status, x.DatumEinschreibung)));
        }

        MeldungHochschule original;
        using (var context = new eSMVContext())
            original = context.MeldungenHochschule.Single(m => m.StudentId == a.Id);
        // Cancelling a's original and sending again produces one more file, for a's DAV only.
        StudentenRepository.StorniereMeldung(original);
        Versand.SendeMeldungen(Geladen(new ViewModelVersand()).MeldungenHochschule, null!);

        using (var context = new eSMVContext())
        {
            // The Transfernummer continues to 003, while Dateifolgenummer for 87654321 moves from
            // 1 to 2; the storno clears DatumEinschreibung and marks the original as cancelled.
            var zweite = context.SendungenHochschule.Single(x => x.Transfernummer == "003");
            Assert.Equal(("87654321", 2), (zweite.Dav, zweite.Dateifolgenummer));
            Assert.Null(context.Students.Find(a.Id)!.DatumEinschreibung);
            original = context.MeldungenHochschule.Find(original.DatensatzId)!;
            Assert.Equal((true, eStatus.Storniert), (original.IstStorniert, original.Status));
        }
    }

    [Fact]
    public void Statusanfrage_SpeichertMeldungenUndStatus()
    {
        var eva = Student("Muster", "A123456789", "10000001");
        // Places two prepared insurer files in the queue folder under the shared root; overwrite
        // is on because an earlier test may have left files with these names there.
        foreach (var (ordner, datei) in new[] { ("VersicherungLiegtVor", "TSMV0102"), ("Zahlungsverzug", "TSMV0108") })
            File.Copy(Path.Combine(Umgebung.Ordner("Testdaten"), ordner, datei), Path.Combine(wurzel, "ProgramData", "Warteschlange", datei), true);

        // Statusanfrage is expected to return true after reading the queue and storing both
        // reports for Eva.
        Assert.True(Datenabruf.Statusanfrage(null!));

        using var context = new eSMVContext();
        // The expected order assumes Versicherungsstatus sorts before ZahlungsverzugLiegtVor in
        // eMeldegrund.
        var meldungen = context.MeldungenKrankenkassen.Where(m => m.StudentId == eva.Id).OrderBy(m => m.Meldegrund).ToList();
        Assert.Equal([(eMeldegrund.Versicherungsstatus, eStatus.MeldungVersichert), (eMeldegrund.ZahlungsverzugLiegtVor, eStatus.MeldungVerzug)], meldungen.Select(m => (m.Meldegrund, m.Status)));
        var student = Assert.Single(context.Students);
        // The student takes the status of the payment-default report, stays insured from the first
        // report, and has LetzteMeldungId set to meldungen[1].
        Assert.Equal((eStatus.MeldungVerzug, true, meldungen[1].Id), (student.Status, student.IstVersichert, student.LetzteMeldungId));
    }

    [Fact]
    public void Listen_FilternNachIhrenFeldern_UndZeigenDieNeuesten()
    {
        // The students and their reports are stored directly through the navigation collections,
        // so the filters can be checked without running any send or import.
        var muster = new Student { Nachname = "Muster", Kvnr = "A123456789", Kategorie = eKategorie.Rot, DatumEinschreibung = new DateTime(2026, 9, 15), Status = eStatus.MeldungVersichert };
        var beispiel = new Student { Nachname = "Beispiel", Status = eStatus.Erstellt };
        var (alt, neu) = (new DateTime(2026, 1, 1), new DateTime(2026, 2, 1));
        muster.MeldungenHochschule!.Add(new MeldungHochschule { Nachname = "Muster", Meldegrund = eMeldegrund.BeginnStudium, Status = eStatus.Versendet, Zeitpunkt = alt });
        beispiel.MeldungenHochschule!.Add(new MeldungHochschule { Nachname = "Beispiel", Meldegrund = eMeldegrund.EndeStudium, Zeitpunkt = neu });
        muster.MeldungenKrankenkasse!.Add(new MeldungKrankenkasse { Nachname = "Muster", Kvnr = "A123456789", Meldegrund = eMeldegrund.Versicherungsstatus, MeldegrundWert = "1", Status = eStatus.MeldungVersichert, Zeitpunkt = alt });
        beispiel.MeldungenKrankenkasse!.Add(new MeldungKrankenkasse { Nachname = "Beispiel", Meldegrund = eMeldegrund.Versicherungsstatus, MeldegrundWert = "2", Status = eStatus.MeldungNichtVersichert, Zeitpunkt = neu });
        beispiel.MeldungenKrankenkasse!.Add(new MeldungKrankenkasse { Nachname = "Beispiel", Meldegrund = eMeldegrund.ZahlungsverzugLiegtVor, Status = eStatus.Storniert, IstStorniert = true, Zeitpunkt = alt });
        using var context = new eSMVContext();
        context.Students.AddRange(muster, beispiel);
        context.SaveChanges();

        var leer = new Filter();
        // An empty filter selects both students and does not count as filtered.
        Assert.Equal(2, context.Students.Count(StudentenRepository.GetFilter(leer)));
        Assert.False(leer.IstGefiltert);
        // "ust" matches inside "Muster"; Status NeueMeldung is expected to select Muster, whose
        // status is MeldungVersichert.
        Assert.Equal(["Muster"], context.Students.Where(StudentenRepository.GetFilter(new Filter { Nachname = "ust", Kategorie = eKategorie.Rot, Status = eStatus.NeueMeldung })).Select(x => x.Nachname));
        // IstImmatrikuliert false selects Beispiel, the student without DatumEinschreibung.
        Assert.Equal(["Beispiel"], context.Students.Where(StudentenRepository.GetFilter(new Filter { IstImmatrikuliert = false })).Select(x => x.Nachname));
        // Beispiel's report has no status set, so it has the default Erstellt that the filter asks
        // for.
        Assert.Equal(["Beispiel"], context.MeldungenHochschule.Where(StudentenRepository.GetFilterMeldungHS(new Filter { Meldegrund = eMeldegrund.EndeStudium, Status = eStatus.Erstellt })).Select(x => x.Nachname));
        // The KVNR prefix "A12", the exclusion of cancelled reports and NeueMeldung together keep
        // only Muster's report.
        var filterKk = new Filter { Kvnr = "A12", IstStorniert = false, Status = eStatus.NeueMeldung };
        Assert.Equal(["Muster"], context.MeldungenKrankenkassen.Where(StudentenRepository.GetFilterMeldungKK(filterKk)).Select(x => x.Nachname));
        Assert.True(filterKk.IstGefiltert);
        // Both reports are stored as Versicherungsstatus. The filter reason
        // VersicherungsstatusNichtVersichert is expected to pick the one with wert "2", and
        // Versicherungsstatus the one with wert "1".
        foreach (var (grund, name) in new[] { (eMeldegrund.Versicherungsstatus, "Muster"), (eMeldegrund.VersicherungsstatusNichtVersichert, "Beispiel") })
            Assert.Equal([name], context.MeldungenKrankenkassen.Where(StudentenRepository.GetFilterMeldungKK(new Filter { Meldegrund = grund })).Select(x => x.Nachname));

        // Past MaxDatensaetze the lists show the newest reports.
        Settings.ProgrammSettings.MaxDatensaetze = 1;
        // With a limit of one row, each list keeps only the report whose Zeitpunkt is neu.
        Assert.Equal(neu, Assert.Single(Geladen(new ViewModelMeldungenHS()).Meldungen!).Zeitpunkt);
        Assert.Equal(neu, Assert.Single(Geladen(new ViewModelMeldungenKK()).MeldungenKrankenkasse).Zeitpunkt);
    }

    [Fact]
    public void ImportAlterDateien_LiestMeldungen_UndLegtFehlerdateienAb()
    {
        // An import folder with the subfolders Empfangen/Archiv and Aktuell, to show that files in
        // nested folders are read.
        var ordner = Directory.CreateTempSubdirectory().FullName;
        var unter = Directory.CreateDirectory(Path.Combine(ordner, "Empfangen", "Archiv")).FullName;
        // Two students without KVNR that differ only in name and DatumTag, so each student's
        // DatumEinschreibung shows which report it came from.
        var (gamma, delta) = (VerfahrenTests.Meldung(eMeldegrund.BeginnStudium, null, new DateTime(2026, 10, 1), new DateTime(2026, 9, 15)), VerfahrenTests.Meldung(eMeldegrund.BeginnStudium, null, new DateTime(2026, 10, 1), new DateTime(2026, 9, 20)));
        (gamma.Nachname, delta.Nachname) = ("Gamma", "Delta");
        // One university sending with three begin reports, Muster's carrying the KVNR that the
        // insurer report below also carries.
        SmvWriter.Write(Path.Combine(unter, "TSMV0001"), VerfahrenTests.Sendung(VerfahrenTests.Meldung(eMeldegrund.BeginnStudium, "A123456789", new DateTime(2026, 10, 1), new DateTime(2026, 9, 15)), gamma, delta));
        KvDatei.Datei(Path.Combine(unter, "TSMV0007"), "<Verfahren>" + KvDatei.Meldung("Meldegrund_10_Versicherungsstatus", "1", "D1") + "</Verfahren>");
        // Two unreadable files with the same name in two different folders.
        File.WriteAllText(Path.Combine(unter, "TSMV0009"), "kaputt");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(ordner, "Aktuell")).FullName, "TSMV0009"), "kaputt");

        // The import stores everything readable and then throws, with a message that counts both
        // unreadable files.
        Assert.Contains("2 Dateien", Assert.Throws<SmvException>(() => DatenbankImport.Import(null!, ordner)).Message);

        // Only one file named TSMV0009 is expected in DirImportFehler, although two files of that
        // name failed.
        Assert.Equal(["TSMV0009"], Directory.GetFiles(Settings.Dakota.DirImportFehler).Select(Path.GetFileName));
        using var context = new eSMVContext();
        var studenten = context.Students.Include(x => x.MeldungenHochschule).Include(x => x.MeldungenKrankenkasse).OrderBy(x => x.Nachname).ToList();
        // Ordered by name, each imported student's DatumEinschreibung is the DatumTag of that
        // student's begin report.
        Assert.Equal([("Delta", new DateTime(2026, 9, 20)), ("Gamma", new DateTime(2026, 9, 15)), ("Muster", new DateTime(2026, 9, 15))], studenten.Select(x => (x.Nachname, x.DatumEinschreibung!.Value)));
        Assert.All(studenten, x => Assert.Equal((eStatus.Import, eMeldegrund.BeginnStudium), (x.Status, Assert.Single(x.MeldungenHochschule!).Meldegrund)));
        // Muster, index 2 after sorting, shares the insurer report's KVNR, so that report is
        // stored for Muster as Import and Muster counts as insured.
        Assert.Equal((true, eStatus.Import), (studenten[2].IstVersichert, Assert.Single(studenten[2].MeldungenKrankenkasse!).Status));
        // The import is expected to create a single Transfer with Nummer 1.
        Assert.Equal(1, context.Transfers.Single().Nummer);
    }

    [Fact]
    public void ImportAlterDateien_StornoDerExmatrikulation_NimmtKasseDerLetztenImmatrikulation()
    {
        var ordner = Directory.CreateTempSubdirectory().FullName;
        // Local helper that sets the insurer and a Zeitpunkt from the day number, so the three
        // files have a clear order in time.
        MeldungHochschule Meldung(eMeldegrund grund, string kasse, int tag)
        {
            var meldung = VerfahrenTests.Meldung(grund, "A123456789", new DateTime(2026, 10, 1), new DateTime(2026, 9, 15));
            (meldung.Krankenkasse, meldung.Zeitpunkt) = (kasse, new DateTime(2026, 11, tag));
            return meldung;
        }
        var (ende, storno) = (Meldung(eMeldegrund.EndeStudium, "22222222", 3), Meldung(eMeldegrund.EndeStudium, "22222222", 4));
        (storno.IstStorno, storno.StornoDatensatzId) = (true, ende.DatensatzId);
        // Begin at 11111111 on day 1, begin at 22222222 on day 2, end on day 3, and on day 4 a
        // storno of that end, each end report at 22222222.
        SmvWriter.Write(Path.Combine(ordner, "TSMV0001"), VerfahrenTests.Sendung(Meldung(eMeldegrund.BeginnStudium, "11111111", 1)));
        SmvWriter.Write(Path.Combine(ordner, "TSMV0002"), VerfahrenTests.Sendung(Meldung(eMeldegrund.BeginnStudium, "22222222", 2), ende));
        SmvWriter.Write(Path.Combine(ordner, "TSMV0003"), VerfahrenTests.Sendung(storno));

        DatenbankImport.Import(null!, ordner);

        using var context = new eSMVContext();
        // After the end report is cancelled, the student's insurer is expected to come from the
        // latest begin report, 22222222, not the first one.
        Assert.Equal("22222222", context.Students.Single().Krankenkasse);
    }

    [Fact]
    public void Begleichung_StorniertDieGueltigeExmatrikulation()
    {
        var eva = Student("Muster", "A123456789", "10000001");
        // Local helper for EndeStudium reports of Eva dated on the first of a month.
        MeldungHochschule Ende(eStatus status, int monat) => new() { StudentId = eva.Id, Meldegrund = eMeldegrund.EndeStudium, Status = status, Zeitpunkt = new DateTime(2026, monat, 1) };
        // An end report that is still valid, one already cancelled, and the storno that cancels
        // it.
        var (gueltig, storniert, storno) = (Ende(eStatus.Versendet, 3), Ende(eStatus.Storniert, 4), Ende(eStatus.Versendet, 5));
        (storno.IstStorno, storno.StornoDatensatzId) = (true, storniert.DatensatzId);
        using (var context = new eSMVContext())
        {
            context.MeldungenHochschule.AddRange(gueltig, storniert, storno);
            context.SaveChanges();
        }

        // Only the report that is not yet cancelled is expected to get a new storno, and Eva's
        // status is reset to Erstellt.
        StudentenRepository.StorniereLetzteExmatrikulation(Neu(eva));

        using (var context = new eSMVContext())
        {
            var neu = context.MeldungenHochschule.OrderBy(m => m.Zeitpunkt).Last();
            Assert.Equal((true, gueltig.DatensatzId, eStatus.Erstellt), (neu.IstStorno, neu.StornoDatensatzId, context.Students.Find(eva.Id)!.Status));
        }
    }

    [Fact]
    public void Debugmodus_MeldungsknopfSpeichertSeineMeldung()
    {
        // The mock reads "Testdaten\\<button>" relative to the working directory; on Linux that is one folder name.
        var (testdaten, knopf) = (Path.Combine(AppContext.BaseDirectory, "Testdaten"), OperatingSystem.IsWindows() ? null : @"Testdaten\VersicherungLiegtVor");
        Funktionen.KopiereVerzeichnis(Umgebung.Ordner("Testdaten"), testdaten);
        if (knopf != null)
            Funktionen.KopiereVerzeichnis(Path.Combine(testdaten, "VersicherungLiegtVor"), knopf);
        try
        {
            // Starting with Testdaten beside the assembly is expected to give VerarbeitungMock
            // instead of the normal processing.
            Starten();
            var mock = Assert.IsType<VerarbeitungMock>(SingletonVerarbeitung.Get());
            ViewModelTest.DebugButton = eDebugButton.VersicherungLiegtVor;
            // The chosen DebugButton decides which prepared answer the mock places in
            // VerzeichnisAktuell.
            mock.Statusanfrage(Settings.ProgrammSettings.VerzeichnisAktuell);
        }
        finally
        {
            // The finally block removes the copies and starts again, so later tests in this run
            // get the normal processing and this test's database even if an assertion above fails.
            Directory.Delete(testdaten, true);
            if (knopf != null)
                Directory.Delete(knopf, true);
            Starten();
            eSMVContext.SetConnectionstring(datenbank);
        }

        // Processes the answer the mock left. The stored insurer report is expected to be linked
        // to a student with its KVNR, although this test created no student.
        Datenabruf.RueckmeldungenVerarbeiten(null!);

        using var context = new eSMVContext();
        var meldung = Assert.Single(context.MeldungenKrankenkassen.Include(m => m.Student));
        Assert.Equal((eMeldegrund.Versicherungsstatus, eStatus.MeldungVersichert, "A123456789"), (meldung.Meldegrund, meldung.Status, meldung.Student!.Kvnr));
    }
}

