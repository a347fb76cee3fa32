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
/// The program's own classes (009_UI), started as the program starts them: appsettings.json beside it,
/// editsettings.json in the data directory, the dakota stand-in, a database made by MigrationSqlite.
/// </summary>
public class ProgrammTests
{
    /// <summary>
    /// Versand and Datenabruf keep the Verarbeitung of their first use, as the program does for its whole run,
    /// so all tests share one data directory and one dakota.
    /// </summary>
    private static readonly string wurzel = Directory.CreateTempSubdirectory().FullName;

    private static readonly MeldeAuswahl Beginn = new() { Grund = eMeldegrund.BeginnStudium, DatumSemester = new DateTime(2026, 10, 1), DatumTag = new DateTime(2026, 9, 15) };

    static ProgrammTests()
    {
        var exe = VerarbeitungTests.Dakota(wurzel);
        var daten = Directory.CreateDirectory(Path.Combine(wurzel, "eSMV")).FullName;
        File.Copy(Path.Combine(Umgebung.Ordner("Testdaten"), "..", "editsettings.json"), Path.Combine(daten, "editsettings.json"));
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), JsonSerializer.Serialize(new ProgrammSettings
        {
            Hochschulnummer = "12345678", Datenverzeichnis = daten, DakotaProgramm = exe, DakotaSystem = Path.Combine(wurzel, "ProgramData", "System"),
            Verfahren = "TSMV", VersionVerfahren = "0"
        }));
    }

    public ProgrammTests()
    {
        Settings.Load();
        DatenbankTests.NeueDatenbank();
        SingletonVerarbeitung.Init(Settings.Dakota);
    }

    private static Student Student(string nachname, string? kvnr, string kasse)
    {
        var student = new Student { Nachname = nachname, Vorname = "Eva", Geburtsdatum = new DateTime(2001, 2, 3), Kvnr = kvnr, Krankenkasse = kasse };
        StudentenRepository.ErstelleStudent(student);
        return student;
    }

    private static Student Neu(Student student)
    {
        using var context = new eSMVContext();
        return context.Students.Find(student.Id)!;
    }

    /// <summary>
    /// What a list view loads, as it loads it (Reload runs on a background task in the program).
    /// </summary>
    internal static T Geladen<T>(T viewModel) where T : ViewModelBase
    {
        typeof(T).GetMethod("Reload", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewModel, null);
        return viewModel;
    }

    internal static void Routing(string kasse, string dav)
    {
        using var context = new eSMVContext();
        context.Krankenkasses.Add(new Krankenkasse { Betriebsnummer = kasse, Bezeichnung = "Kasse " + kasse });
        context.RoutingKasseDavs.Add(new UI.EF.RoutingKasseDav { Kasse = kasse, Dav = dav, GueltigAb = new DateTime(2020, 1, 1) });
        context.SaveChanges();
    }

    [Fact]
    public void Immatrikulieren_UndKorrektur()
    {
        var (a, b) = (Student("Muster", "A123456789", "10000001"), Student("Beispiel", null, "10000001"));
        Assert.True(StudentenRepository.ErstelleMeldung(Beginn, [a, b]));
        Assert.False(StudentenRepository.ErstelleMeldung(new MeldeAuswahl { Grund = eMeldegrund.EndeStudium }, [Neu(b)]));
        using (var context = new eSMVContext())
        {
            var meldungen = context.MeldungenHochschule.ToList();
            Assert.All(meldungen, m => Assert.Equal((eMeldegrund.BeginnStudium, eStatus.Erstellt, Beginn.DatumTag, Beginn.DatumSemester), (m.Meldegrund, m.Status, m.DatumTag, m.DatumSemester)));
            Assert.Equal(new[] { a.Id, b.Id }.Order(), meldungen.Select(m => m.StudentId!).Order());
            var gesendet = meldungen.Single(m => m.StudentId == a.Id);
            gesendet.Status = eStatus.Versendet;
            Versand.UpdateStudent(gesendet, context);
            context.SaveChanges();
        }

        Assert.True(StudentenRepository.ErstelleMeldung(new MeldeAuswahl { Grund = eMeldegrund.BeginnStudium, DatumSemester = Beginn.DatumSemester, DatumTag = new DateTime(2026, 9, 20) }, [Neu(a)]));

        using (var context = new eSMVContext())
        {
            var meldungen = context.MeldungenHochschule.Where(m => m.StudentId == a.Id).ToList();
            var original = meldungen.Single(m => m.Status == eStatus.Versendet);
            var storno = meldungen.Single(m => m.IstStorno);
            var korrektur = meldungen.Single(m => m.IstKorrektur);
            Assert.Equal((eStatus.Erstellt, original.DatensatzId, Beginn.DatumTag), (storno.Status, storno.StornoDatensatzId, storno.DatumTag));
            Assert.Equal((eStatus.Erstellt, original.DatensatzId, new DateTime(2026, 9, 20)), (korrektur.Status, korrektur.KorrekturDatensatzId, korrektur.DatumTag));
            Assert.True(storno.Zeitpunkt < korrektur.Zeitpunkt);
            Assert.Equal(eStatus.Erstellt, context.Students.Find(a.Id)!.Status);
        }
    }
}
