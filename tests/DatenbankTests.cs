/*
 * Tests the database layer against a new SQLite file per test. NeueDatenbank creates it,
 * optionally migrates it and sets it as eSMVContext's static connection string, so each new
 * eSMVContext() later in that test opens it. Ausfuehren writes raw SQL to stage an unmigrated
 * database. The tests cover migration, a round trip of a student with both kinds of notice, the
 * number counters and the maintenance calls.
 */
using System.Data.SQLite;
using Microsoft.EntityFrameworkCore;
using Norbemex.Smv.Crosscutting.Models;
using UI.EF;
using Xunit;

namespace Norbemex.Smv.Tests;

public class DatenbankTests
{
    /// <summary>
    /// Each call uses a new temporary folder; with migrieren false the file stays at migration 0.
    /// </summary>
    internal static string NeueDatenbank(bool migrieren = true)
    {
        var cs = "Data Source=" + Path.Combine(Directory.CreateTempSubdirectory().FullName, "eSMV.db3");
        MigrationSqlite.ErstelleDatenbank(cs);
        if (migrieren)
            MigrationSqlite.Migrieren(cs);
        eSMVContext.SetConnectionstring(cs);
        return cs;
    }

    private static void Ausfuehren(string cs, string sql)
    {
        using var conn = new SQLiteConnection(cs);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void NeueDatenbank_WirdAngelegtUndMigriert()
    {
        var cs = NeueDatenbank(migrieren: false);
        // IstMigrationNoetig gives (needed, current, latest): 0 of 8 before migrating, 8 of 8
        // after.
        Assert.Equal(Tuple.Create(true, 0L, 8L), MigrationSqlite.IstMigrationNoetig(cs));
        MigrationSqlite.Migrieren(cs);
        Assert.Equal(Tuple.Create(false, 8L, 8L), MigrationSqlite.IstMigrationNoetig(cs));
        // A repeated ErstelleDatenbank must neither throw nor leave data behind.
        MigrationSqlite.ErstelleDatenbank(cs);
        Assert.True(eSMVContext.IstLeer());
    }

    [Fact]
    public void AlteDatenbank_MitKkMeldungenOhneStudenten_WirdMigriert()
    {
        var cs = NeueDatenbank(migrieren: false);
        const string spalten = "insert into MeldungKrankenkasse (Id, Nachname, Vorname, Geburtsdatum, Zeitpunkt, Meldegrund, MeldegrundWert, IstStorno, Status, StornierteMeldungId) values ";
        // Two people with two notices each and no Student rows; b2 is a cancellation (IstStorno 1)
        // pointing at b1.
        Ausfuehren(cs, spalten + "('a1', 'Muster', 'Eva', '2001-02-03', '2026-01-01 10:00:00', 10, '2', 0, 8, null), " +
            "('a2', 'Muster', 'Eva', '2001-02-03', '2026-03-01 10:00:00', 10, '1', 0, 7, null), " +
            "('b1', 'Beispiel', 'Max', '2000-05-06', '2026-02-01 10:00:00', 12, '1', 0, 10, null), " +
            "('b2', 'Beispiel', 'Max', '2000-05-06', '2026-04-01 10:00:00', 12, '1', 1, 10, 'b1')");

        MigrationSqlite.Migrieren(cs);

        using var context = new eSMVContext();
        var studenten = context.Students.OrderBy(s => s.Nachname).ToList();
        Assert.Equal(["Beispiel", "Muster"], studenten.Select(s => s.Nachname));
        Assert.All(studenten, s => Assert.Equal(eStatus.MeldungNichtVersichert, s.Status));
        // Sorted by Nachname, Beispiel comes first. Each LetzteMeldung is the notice with the
        // latest Zeitpunkt, b2 over b1 and a2 over a1, even when that notice is a cancellation.
        Assert.Equal([("b2", false), ("a2", true)], studenten.Select(s => (s.LetzteMeldungId, s.IstVersichert)));
        var meldungen = context.MeldungenKrankenkassen.OrderBy(m => m.Id).ToList();
        // In Id order a1, a2, b1, b2, only b1, the notice that b2 cancels, becomes IstStorniert.
        Assert.Equal([false, false, true, false], meldungen.Select(m => m.IstStorniert));
        Assert.All(meldungen, m => Assert.NotNull(m.DatumGelesen));
        // studenten[1] is Muster and meldungen[0] is her older a1, so earlier notices are linked
        // to the student too.
        Assert.Equal(studenten[1].Id, meldungen[0].StudentId);
    }

    [Fact]
    public void Kontext_SpeichertUndLiestStudentMitMeldungen()
    {
        NeueDatenbank();
        var student = new Student { Nachname = "Muster", Vorname = "Eva", Kvnr = "A123456789", Notiz = "n", Kategorie = eKategorie.Rot };
        var ergebnis = new Verarbeitungsergebnis { ResponseId = "R-1", DateifolgenummerOriginal = 42 };
        var hs = new SendungHochschule("87654321", "TSMV", "0", "001", 42, DateTime.Now, "H1") { Verarbeitungsergebnis = ergebnis, VerfahrensMerkmal = "SMV" };
        hs.MeldungenHochschule.Add(new MeldungHochschule { Student = student, Meldegrund = eMeldegrund.BeginnStudium, DatumSemester = new DateTime(2026, 10, 1) });
        var kk = new SendungKrankenkasse { Dav = "87654321", Zeitpunkt = DateTime.Now };
        var kkMeldung = new MeldungKrankenkasse { Student = student, Meldegrund = eMeldegrund.Versicherungsstatus, MeldegrundWert = "1", Status = eStatus.MeldungVersichert };
        kk.MeldungenKrankenkasse.Add(kkMeldung);
        using (var context = new eSMVContext())
        {
            context.AddRange(hs, kk);
            context.SaveChanges();
            // Student and notice refer to each other, so LetzteMeldung is set and saved only after
            // both rows exist.
            student.LetzteMeldung = kkMeldung;
            context.SaveChanges();
        }

        using (var context = new eSMVContext())
        {
            // A new context tracks nothing yet, so each navigation checked below must come from
            // these Include chains, not from the objects saved above.
            var s = context.Students.Include(x => x.MeldungenHochschule!).ThenInclude(m => m.Sendung!).ThenInclude(x => x.Verarbeitungsergebnis)
                .Include(x => x.MeldungenKrankenkasse!).ThenInclude(m => m.Sendung).Include(x => x.LetzteMeldung).Single();
            Assert.Equal(("A123456789", "n", eKategorie.Rot), (s.Kvnr, s.Notiz, s.Kategorie));
            var mh = Assert.Single(s.MeldungenHochschule!);
            // IstBestaetigt is expected to be true for a notice whose sending has a
            // Verarbeitungsergebnis.
            Assert.Equal(("SMV", "R-1", true), (mh.Sendung!.VerfahrensMerkmal, mh.Sendung.Verarbeitungsergebnis!.ResponseId, mh.IstBestaetigt));
            Assert.Equal(new DateTime(2026, 10, 1), mh.DatumSemester);
            Assert.Equal(kk.Id, Assert.Single(s.MeldungenKrankenkasse!).Sendung!.Id);
            Assert.Equal(eStatus.MeldungVersichert, s.LetzteMeldung!.Status);
        }
        Assert.False(eSMVContext.IstLeer());
    }

    [Fact]
    public void Nummern_ZaehlenHochUndSpringenUm()
    {
        NeueDatenbank();
        using (var context = new eSMVContext())
        {
            // Counters are kept per procedure, and Dateifolgenummern also per receiver; after
            // SaveChanges the next context continues at 002 and 2.
            Assert.Equal("001", context.NextTransfernummer("TSMV"));
            Assert.Equal(1, context.NextDateifolgenummer("TSMV", "87654321"));
            context.SaveChanges();
        }
        using (var context = new eSMVContext())
        {
            Assert.Equal("002", context.NextTransfernummer("TSMV"));
            Assert.Equal(2, context.NextDateifolgenummer("TSMV", "87654321"));
            // At the maximums 999 and 999999 both counters wrap: the next transfer number is 001
            // again, but the next Dateifolgenummer is 0, not 1. Receiver 11111111 has its own
            // counter and starts at 1.
            context.UpdateTransfernummer("TSMV", 999);
            context.UpdateDateifolgenummer("TSMV", "87654321", 999999);
            context.SaveChanges();
        }
        using (var context = new eSMVContext())
        {
            Assert.Equal("001", context.NextTransfernummer("TSMV"));
            Assert.Equal(0, context.NextDateifolgenummer("TSMV", "87654321"));
            Assert.Equal(1, context.NextDateifolgenummer("TSMV", "11111111"));
        }
    }

    [Fact]
    public void Wartung_BereinigenResetImportstatusGelesen()
    {
        var cs = NeueDatenbank();
        using (var context = new eSMVContext())
        {
            Student Student(string name, int? monateGeloescht)
            {
                // The student is deleted the given number of months ago, or not at all for null,
                // and gets one notice; only neu's notice has DatumGelesen.
                var s = new Student { Nachname = name, IstGeloescht = monateGeloescht != null, DatumGeloescht = monateGeloescht == null ? null : DateTime.Now.AddMonths(-monateGeloescht.Value) };
                s.MeldungenKrankenkasse!.Add(new MeldungKrankenkasse { Nachname = name, Status = eStatus.MeldungVersichert, DatumGelesen = name == "neu" ? new DateTime(2026, 1, 5) : null });
                return s;
            }
            context.Students.AddRange(Student("alt", 7), Student("neu", 1), Student("aktiv", null));
            context.Krankenkassen.Add(new Krankenkasse { Betriebsnummer = "12345678" });
            context.Annahmestellen.Add(new Annahmestelle { Betriebsnummer = "87654321", Bezeichnung = "DAV" });
            context.RoutingKasseDavs.Add(new UI.EF.RoutingKasseDav { Kasse = "12345678", Dav = "87654321", GueltigAb = new DateTime(2020, 1, 1) });
            context.Transfers.Add(new Transfer { Verfahren = "TSMV", Nummer = 5 });
            context.SaveChanges();
        }

        // With 6 months, alt (deleted 7 months ago) goes together with its notice. neu (1 month)
        // and aktiv stay, leaving two students and two notices.
        eSMVContext.Bereinigen(6);
        using (var context = new eSMVContext())
        {
            Assert.Equal(["aktiv", "neu"], context.Students.Select(s => s.Nachname).OrderBy(n => n));
            Assert.Equal(2, context.MeldungenKrankenkassen.Count());
        }

        eSMVContext.SetzeImportStatus();
        // Every student and notice gets eStatus.Import, and DatumGelesen is filled only where it
        // was empty, so neu keeps the date it had.
        eSMVContext.SetAlleKKMeldungenGelesen();
        using (var context = new eSMVContext())
        {
            Assert.All(context.Students, s => Assert.Equal(eStatus.Import, s.Status));
            Assert.All(context.MeldungenKrankenkassen, m => Assert.Equal(eStatus.Import, m.Status));
            Assert.All(context.MeldungenKrankenkassen, m => Assert.NotNull(m.DatumGelesen));
            Assert.Equal(new DateTime(2026, 1, 5), context.MeldungenKrankenkassen.Single(m => m.Nachname == "neu").DatumGelesen);
        }

        // Reset empties students, notices and transfer counters but keeps the Krankenkasse,
        // Annahmestelle and routing rows, one each, which IstLeer does not count.
        // KomprimierenReparieren afterwards must not lose them.
        eSMVContext.Reset();
        eSMVContext.KomprimierenReparieren();
        Assert.True(eSMVContext.IstLeer());
        using (var context = new eSMVContext())
        {
            Assert.Equal((0, 0, 1, 1, 1), (context.MeldungenKrankenkassen.Count(), context.Transfers.Count(), context.Krankenkassen.Count(), context.Annahmestellen.Count(), context.RoutingKasseDavs.Count()));
        }
    }
}
