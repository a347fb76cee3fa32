/*
 * Tests helpers that need no database: DateiInfo's name parsing, the mapping of dakota exit codes,
 * Datensicherung to a file or to a daily zip in a folder, and the license check.
 */
using System.IO.Compression;
using Norbemex.Smv.Crosscutting.Models;
using Norbemex.Smv.dakota;
using Xunit;

namespace Norbemex.Smv.Tests;

public class GrundlagenTests
{
    [Fact]
    public void DateiInfo_ZerlegtNamen_UndLehntUngueltigeAb()
    {
        // TSMV0042 gives Verfahren TSMV, Version 0 and Transfernummer 42 (042). A name one
        // character short, or one with a letter in the number, throws.
        var info = new DateiInfo("TSMV0042");
        Assert.Equal(("TSMV", "0", 42, "042"), (info.Verfahren, info.Version, info.Transfernummer, info.TransfernummerAsString));
        Assert.Throws<SmvException>(() => new DateiInfo("TSMV004"));
        Assert.Throws<SmvException>(() => new DateiInfo("TSMV0A42"));
    }

    /// <summary>
    /// Exit code 2 is only a warning, while 4 and an unlisted 8 are errors. The dakota stub returns
    /// 2 for an empty DATEN folder and 4 when a file cannot be sent.
    /// </summary>
    [Theory]
    [InlineData(2, false, "Es sind keine Daten zur Verarbeitung vorhanden.")]
    [InlineData(4, true, "Eine oder mehrere Dateien konnten nicht verarbeitet werden.")]
    [InlineData(8, true, "Unbekannter Fehler")]
    public void PruefeExitCode_UnterscheidetWarnungUndFehler(int code, bool istFehler, string meldung)
    {
        var ergebnis = new DakotaErgebnis { ExitCode = code };
        DakotaApi.PruefeExitCode(ref ergebnis);
        Assert.Equal((istFehler, meldung), (ergebnis.IstFehler, ergebnis.Meldung));
    }

    [Fact]
    public void Sichern_InDatei_EnthaeltDatenverzeichnis()
    {
        var daten = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(daten, "Unter"));
        File.WriteAllText(Path.Combine(daten, "Unter", "a.txt"), "a");
        var zip = Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.zip");
        // The existing non-zip target is replaced, and entries are relative to the data folder.
        File.WriteAllText(zip, "alt");

        Datensicherung.Sichern(daten, zip);

        using var archiv = ZipFile.OpenRead(zip);
        Assert.Equal(["Unter/a.txt"], archiv.Entries.Select(e => e.FullName.Replace('\\', '/')));
    }

    [Fact]
    public void Sichern_InVerzeichnis_EinmalTaeglich_UndAlteWeg()
    {
        var daten = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(daten, "eSMV.db3"), "db");
        var ziel = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Sicherung");
        Assert.False(Datensicherung.IstSicherungVonHeuteVorhanden(ziel));

        Datensicherung.Sichern(daten, ziel, 2);
        Assert.True(Datensicherung.IstSicherungVonHeuteVorhanden(ziel));
        foreach (var tag in new[] { "01", "02" })
            File.WriteAllText(Path.Combine(ziel, $"eSMV_Sicherung_2020_01_{tag}.zip"), "alt");
        var heute = Path.Combine(ziel, Datensicherung.GetDateiname());
        var zeit = File.GetLastWriteTimeUtc(heute);

        // On the same day the zip is not rewritten and nothing is removed, so three files stay.
        Datensicherung.Sichern(daten, ziel, 2);
        Assert.Equal(zeit, File.GetLastWriteTimeUtc(heute));
        Assert.Equal(3, Directory.GetFiles(ziel).Length);

        File.Delete(heute);
        // A new zip with 2 to keep removes the oldest file, 2020_01_01.
        Datensicherung.Sichern(daten, ziel, 2);
        Assert.Equal([Datensicherung.GetDateiname(), "eSMV_Sicherung_2020_01_02.zip"],
            Directory.GetFiles(ziel).Select(Path.GetFileName).OrderByDescending(x => x));

        File.Delete(Path.Combine(ziel, Datensicherung.GetDateiname()));
        // A locked database makes Sichern throw, leaving no zip for today and removing no old one.
        using (new FileStream(Path.Combine(daten, "eSMV.db3"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => Datensicherung.Sichern(daten, ziel, 1));
        Assert.Equal(["eSMV_Sicherung_2020_01_02.zip"], Directory.GetFiles(ziel).Select(Path.GetFileName));
    }

    [Fact]
    public void PruefeLizenz_OhneServer_NichtLizenziert()
    {
        // PruefeLizenz reports an unlicensed number by throwing Exception itself, not
        // SmvException, naming the number in quotes.
        var ex = Assert.Throws<Exception>(() => Lizenz.PruefeLizenz("12345678"));
        Assert.Contains("'12345678' ist nicht lizenziert", ex.Message);
    }
}
