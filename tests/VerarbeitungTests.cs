/*
 * Runs the processing workflow end to end against a copy of the external dakota program. Each test
 * builds its own temporary root with a program copy, a data folder and a configuration. The
 * constructor copies the program, runs its setup, reads the configuration from the folders the
 * setup laid out, and creates the input folder. Neu then builds a Verarbeitung over a DakotaApi
 * for the configured executables. Results are checked through the files left in the folders and
 * through the program's log, which Log reads.
 */
using System.Diagnostics;
using Norbemex.Smv.Crosscutting.Models;
using Norbemex.Smv.dakota;
using Norbemex.Smv.Verfahren;
using Xunit;

namespace Norbemex.Smv.Tests;

public class VerarbeitungTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temporary root.
    /// </summary>
    private readonly string wurzel = Directory.CreateTempSubdirectory().FullName;
    private readonly string dakotaDaten;
    private readonly Config config;

    /// <summary>
    /// A copy of the dakota stand-in with its own data folder, laid out by its setup.
    /// </summary>
    public VerarbeitungTests()
    {
        var exe = Dakota(wurzel);
        dakotaDaten = Path.Combine(wurzel, "ProgramData");
        // The configuration is read from wurzel/eSMV together with the System folder the setup
        // created. The number assigned next is the same one the setup was run with.
        config = KonfigReader.ReadConfig(Path.Combine(wurzel, "eSMV"), exe, Path.Combine(dakotaDaten, "System"));
        config.HochschulNummer = "12345678";
        // The tests write their files into the input folder before processing, so it must exist
        // first.
        Directory.CreateDirectory(config.DirEingang);
    }

    /// <summary>
    /// Copies the stand-in into wurzel/dakota and lays out its data folder in wurzel/ProgramData; returns the program.
    /// </summary>
    internal static string Dakota(string wurzel)
    {
        var programm = Path.Combine(wurzel, "dakota");
        Directory.CreateDirectory(programm);
        foreach (var datei in Directory.GetFiles(Umgebung.Ordner("Dakota")))
            File.Copy(datei, Path.Combine(programm, Path.GetFileName(datei)));
        var exe = Path.Combine(programm, OperatingSystem.IsWindows() ? "dakota.exe" : "dakota");
        // WaitForExit makes sure the setup has finished laying out the data folder before
        // ReadConfig reads it.
        Process.Start(exe, ["-setup", Path.Combine(wurzel, "ProgramData"), "12345678"])!.WaitForExit();
        return exe;
    }

    /// <summary>
    /// Each call makes a new Verarbeitung, so a test that calls it twice checks state kept in
    /// files, not state kept in the object.
    /// </summary>
    private Verarbeitung Neu() => new(config, new DakotaApi(config.DakotaExe, config.AssistentExe));

    private string Log() => File.ReadAllText(config.DakotaLog);

    [Fact]
    public void Senden_UndStatusanfrage_BringenErgebnisUndMeldung()
    {
        var datei = Path.Combine(config.DirEingang, "TSMV0001");
        SmvWriter.Write(datei, VerfahrenTests.Sendung(VerfahrenTests.Meldung(eMeldegrund.BeginnStudium, "A123456789", new DateTime(2026, 10, 1), new DateTime(2026, 9, 15))));

        // A receipt is placed in the extra folder before processing. It must survive
        // Datenverarbeiten, and the later Statusanfrage must pass it to the program, as the '-x
        // TSMV0999.qit.xml:' log line checks, and leave the folder empty.
        var quittung = Path.Combine(config.DirExtra, "TSMV0999.qit.xml");
        File.WriteAllText(quittung, "<Quittung/>");
        var versand = Neu();
        versand.Datenverarbeiten();
        Assert.True(File.Exists(quittung));
        Assert.False(File.Exists(datei));
        // The sent file leaves the input folder, and exactly one copy turns up at any depth under
        // the input archive.
        Assert.Single(Directory.GetFiles(config.DirEingangArchiv, "TSMV0001", SearchOption.AllDirectories));
        var erg = SmvReader.ReadErgebnisXml(versand.ErgebnisXml!);
        Assert.Equal("TSMV0001", erg.Filename);

        // A prepared insurer file is placed in the program's queue under a new name, so the status
        // request returns both this message and the answer to TSMV0001.
        File.Copy(Path.Combine(Umgebung.Ordner("Testdaten"), "VersicherungLiegtVor", "TSMV0102"), Path.Combine(dakotaDaten, "Warteschlange", "TSMV0555"));
        var aktuell = Path.Combine(wurzel, "Aktuell");
        Neu().Statusanfrage(aktuell);

        // Answers are filed under a folder named by the sending's DAV number and then by file
        // name. The result must carry the response id from the send result and the file sequence
        // number 42 that Sendung sets.
        var ergebnis = SmkReader.Read(Path.Combine(aktuell, "87654321", "TSMV0001")).Verarbeitungsergebnis!;
        Assert.Equal((erg.ResponseId, 42L, false), (ergebnis.ResponseId, ergebnis.DateifolgenummerOriginal, ergebnis.IstFehler));
        var meldung = Assert.Single(SmkReader.Read(Path.Combine(aktuell, "87654321", "TSMV0555")).MeldungenAsEnumerable!);
        Assert.Equal(eStatus.MeldungVersichert, meldung.Status);
        // Both receipt names must appear on the same log line.
        Assert.Contains(Log().Split('\n'), z => z.Contains("TSMV0001.qit.xml") && z.Contains("TSMV0555.qit.xml"));
        Assert.Contains(Log().Split('\n'), z => z.Contains("-x TSMV0999.qit.xml:"));
        // Afterwards the data, extra and answer folders and the program's queue must all be empty.
        foreach (var leer in new[] { config.DirDaten, config.DirExtra, config.DirRückmeldungen, Path.Combine(dakotaDaten, "Warteschlange") })
            Assert.Empty(Directory.GetFileSystemEntries(leer));
    }

    [Fact]
    public void KaputteDatei_BleibtLiegen_UndGibtFehler4_DerNaechsteLaufNicht()
    {
        var datei = Path.Combine(config.DirEingang, "TSMV0002");
        File.WriteAllText(datei, "kaputt");
        var verarbeitung = Neu();

        // An unreadable file makes processing throw with a single error of exit code 4. The file
        // stays in the input folder, and FehlerXml names it.
        var ex = Assert.Throws<DakotaException>(() => verarbeitung.Datenverarbeiten());
        Assert.Equal(4, Assert.Single(ex.Fehler).ExitCode);
        Assert.True(File.Exists(datei));
        Assert.Equal("TSMV0002", SmvReader.ReadFehlerXml(verarbeitung.FehlerXml!).PackageFile);

        File.Delete(datei);
        SmvWriter.Write(Path.Combine(config.DirEingang, "TSMV0003"), VerfahrenTests.Sendung(VerfahrenTests.Meldung(eMeldegrund.BeginnStudium, null, new DateTime(2026, 10, 1), new DateTime(2026, 9, 15))));
        // The same instance runs again with a valid file. FehlerXml must be reset to null, and
        // ErgebnisXml must refer to the new file.
        verarbeitung.Datenverarbeiten();
        Assert.Equal((null, "TSMV0003"), (verarbeitung.FehlerXml, SmvReader.ReadErgebnisXml(verarbeitung.ErgebnisXml!).Filename));
    }

    [Fact]
    public void Backup_EinmalImMonat_UndReadConfigPrueft()
    {
        // Two backups in the same month must leave one backup file stamped with the current year
        // and month, and only one backup call in the log.
        Neu().Backup();
        Neu().Backup();
        Assert.Single(Directory.GetFiles(config.DirBackup, $"*_{DateTime.Today:yyyyMM}*"));
        Assert.Single(Log().Split('\n'), z => z.Contains("Assistent -backupx"));

        var system = Path.Combine(dakotaDaten, "System");
        var daten = Path.Combine(wurzel, "eSMV");
        // ReadConfig checks its inputs. An unknown program path, a missing extra folder and a
        // Konfig.ini without a BACKUP= line each throw with a message naming the problem.
        Assert.Contains("wurde nicht gefunden", Assert.Throws<Exception>(() => KonfigReader.ReadConfig(daten, config.DakotaExe + "x", system)).Message);
        Directory.Delete(config.DirExtra);
        Assert.Contains("eXTra", Assert.Throws<Exception>(() => KonfigReader.ReadConfig(daten, config.DakotaExe, system)).Message);
        var konfig = Path.Combine(system, "Konfig.ini");
        // Rewrites Konfig.ini without its BACKUP= line.
        File.WriteAllLines(konfig, File.ReadAllLines(konfig).Where(z => !z.StartsWith("BACKUP=")));
        Assert.Contains("'BACKUP'", Assert.Throws<Exception>(() => KonfigReader.ReadConfig(daten, config.DakotaExe, system)).Message);
    }
}
