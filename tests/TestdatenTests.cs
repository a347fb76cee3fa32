/*
 * Reads the debug-mode template files from Testdaten after filling their blanks, and parses each
 * one with SmkReader as the program does. The status-report cases check the reason, the status,
 * the time stamps, the storno reference and the KVNR that each folder's file yields. The result
 * cases check the fields of Verarbeitungsergebnis.
 */
using System.Text.RegularExpressions;
using Norbemex.Smv.Crosscutting.Models;
using Norbemex.Smv.Verfahren;
using UI.EF;
using Xunit;

namespace Norbemex.Smv.Tests;

/// <summary>
/// The Testdaten of the debug mode, filled as VerarbeitungMock fills them, read as the program reads them.
/// </summary>
public class TestdatenTests
{
    /// <summary>
    /// xUnit creates a new instance for each test case, so each case writes into its own temporary
    /// directory.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    private SendungKrankenkasse Lies(string ordner, Func<string, string> fuellen)
    {
        // Each folder must hold exactly one template; the filled copy keeps its file name.
        var vorlage = Assert.Single(Directory.GetFiles(Path.Combine(Umgebung.Ordner("Testdaten"), ordner)));
        var datei = Path.Combine(dir, Path.GetFileName(vorlage));
        File.WriteAllText(datei, fuellen(File.ReadAllText(vorlage)));
        return SmkReader.Read(datei);
    }

    [Theory]
    [InlineData("VersicherungLiegtVorOhneKvNr", eMeldegrund.Versicherungsstatus, eStatus.MeldungVersichert)]
    [InlineData("VersicherungLiegtVor", eMeldegrund.Versicherungsstatus, eStatus.MeldungVersichert)]
    [InlineData("VersicherungLiegtVorStorno", eMeldegrund.Versicherungsstatus, eStatus.MeldungVersichert)]
    [InlineData("VersicherungLiegtNichtVor", eMeldegrund.Versicherungsstatus, eStatus.MeldungNichtVersichert)]
    [InlineData("VersicherungLiegtNichtVorStorno", eMeldegrund.Versicherungsstatus, eStatus.MeldungNichtVersichert)]
    [InlineData("Krankenkassenwechsel", eMeldegrund.Krankenkassenwechsel, eStatus.MeldungWechsel)]
    [InlineData("KrankenkassenwechselStorno", eMeldegrund.Krankenkassenwechsel, eStatus.MeldungWechsel)]
    [InlineData("Zahlungsverzug", eMeldegrund.ZahlungsverzugLiegtVor, eStatus.MeldungVerzug)]
    [InlineData("ZahlungsverzugStorno", eMeldegrund.ZahlungsverzugLiegtVor, eStatus.MeldungVerzug)]
    [InlineData("Begleichung", eMeldegrund.ZahlungsverzugLiegtNichtVor, eStatus.MeldungBegleichung)]
    [InlineData("BegleichungStorno", eMeldegrund.ZahlungsverzugLiegtNichtVor, eStatus.MeldungBegleichung)]
    public void Meldungsordner_GibtMeldegrundUndStatus(string ordner, eMeldegrund grund, eStatus status)
    {
        // Written to whole seconds, so the value read back equals DateTime.Parse of the same text.
        var jetzt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        // Replaces the content of every Datum_Erstellung element and keeps its attributes through
        // $1.
        var sendung = Lies(ordner, text => Regex.Replace(text, @"<Datum_Erstellung(.*)>.+<\/Datum_Erstellung>", "<Datum_Erstellung$1>" + jetzt + "</Datum_Erstellung>"));

        var meldung = Assert.Single(sendung.MeldungenAsEnumerable!);
        Assert.Equal((grund, status), (meldung.Meldegrund, meldung.Status));
        Assert.Equal((DateTime.Parse(jetzt), DateTime.Parse(jetzt)), (sendung.Zeitpunkt, meldung.Zeitpunkt));
        var storno = ordner.EndsWith("Storno");
        // A storno folder is expected to reference "KK-" plus the folder name without its
        // six-letter "Storno" suffix: "ZahlungsverzugStorno" gives "KK-Zahlungsverzug".
        Assert.Equal((storno, storno ? "KK-" + ordner[..^6] : null), (meldung.IstStorno, meldung.StornoDatensatzId));
        Assert.Equal(ordner.EndsWith("OhneKvNr") ? null : "A123456789", meldung.Kvnr);
    }

    /// <summary>
    /// Ok gives no error and original 1, a parser error gives no original number, and an ordinary
    /// error keeps original 1 and carries SMV001.
    /// </summary>
    [Theory]
    [InlineData("VerarbeitungsergebnisOk", false, 1L, null)]
    [InlineData("VerarbeitungsergebnisParserfehler", true, null, null)]
    [InlineData("VerarbeitungsergebnisFehler", true, 1L, "SMV001")]
    public void Ergebnisordner_GibtVerarbeitungsergebnis(string ordner, bool istFehler, long? original, string? fehlernummer)
    {
        // Fills the empty Response_ID and Absendernummer; the reader is expected to report the
        // Absendernummer as the sending's Dav.
        var sendung = Lies(ordner, text => text.Replace("<Response_ID></Response_ID>", "<Response_ID>R-42</Response_ID>")
            .Replace("<Absendernummer></Absendernummer>", "<Absendernummer>87654321</Absendernummer>"));

        var ergebnis = sendung.Verarbeitungsergebnis!;
        Assert.Equal(("87654321", "R-42", istFehler, original, fehlernummer), (sendung.Dav, ergebnis.ResponseId, ergebnis.IstFehler, ergebnis.DateifolgenummerOriginal, ergebnis.Fehlernummer));
    }
}
