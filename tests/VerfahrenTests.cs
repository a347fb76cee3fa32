/*
 * Checks reading and writing of the exchange files in both directions. SmvWriter and SmvReader
 * handle the university's sendings, and SmkReader handles the insurers' files, the result XML and
 * the error XML. Sendung and Meldung build fixed sample data that VerarbeitungTests also uses,
 * while KvDatei turns XML fragments into insurer files. Each test instance writes into its own
 * temporary folder.
 */
using Norbemex.Smv.Crosscutting.Models;
using Norbemex.Smv.Verfahren;
using UI.EF;
using Xunit;

namespace Norbemex.Smv.Tests;

public class VerfahrenTests
{
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Every sending carries the same header values, including file sequence number 42, which later
    /// asserts compare against what is read back.
    /// </summary>
    internal static SendungHochschule Sendung(params MeldungHochschule[] meldungen) =>
        new("87654321", "TSMV", "0", "001", 42, new DateTime(2026, 11, 2, 9, 30, 0), "H1234567") { MeldungenAsEnumerable = meldungen };

    /// <summary>
    /// Only the reason, the insurance number and the two dates vary. All other fields are fixed, so
    /// round trips can compare them.
    /// </summary>
    internal static MeldungHochschule Meldung(eMeldegrund grund, string? kvnr, DateTime semester, DateTime tag) => new()
    {
        Zeitpunkt = new DateTime(2026, 11, 1, 8, 0, 0), Meldegrund = grund, Krankenkasse = "12345678", Hochschulnummer = "H1234567",
        Nachname = "Muster", Vorname = "Eva", Geburtsdatum = new DateTime(2001, 2, 3), Kvnr = kvnr,
        Strasse = "Hauptstr.", Hausnummer = "1", Plz = "12345", Wohnort = "Stadt", DatumSemester = semester, DatumTag = tag
    };

    [Theory]
    [InlineData(false, "2.0.0")]
    [InlineData(true, "1.0.0")]
    public void Hochschuldatei_GeschriebenUndGelesen(bool alteVersion, string version)
    {
        var beginn = Meldung(eMeldegrund.BeginnStudium, "A123456789", new DateTime(2026, 10, 1), new DateTime(2026, 9, 15));
        var ende = Meldung(eMeldegrund.EndeStudium, null, new DateTime(2027, 3, 31), new DateTime(2027, 3, 31));
        var storno = Meldung(eMeldegrund.BeginnStudium, "A123456789", new DateTime(2026, 10, 1), new DateTime(2026, 9, 15));
        storno.IstStorno = true;
        // The cancellation points at the first message's record id, and that link must survive the
        // round trip.
        storno.StornoDatensatzId = beginn.DatensatzId;
        var datei = Path.Combine(dir, "TSMV0001");
        var zweite = Path.Combine(dir, "TSMV0002");
        // _writer and AlteVersionVerwenden are static, so both are cleared before the writes and
        // reset in finally. This lets the chosen version take effect and lets later tests start
        // with the defaults.
        SmvWriter._writer = null;
        SmvWriter.AlteVersionVerwenden = alteVersion;
        try { SmvWriter.Write(datei, Sendung(beginn, ende, storno)); SmvWriter.Write(zweite, Sendung(ende)); }
        finally { SmvWriter._writer = null; SmvWriter.AlteVersionVerwenden = false; }

        Assert.Empty(SmvReader.IsValid(datei));
        Assert.False(SmvReader.IstMeldungKrankenkasse(datei));
        var sendung = SmvReader.Read(datei);
        // Reading a second file after the first must not change the messages already returned for
        // the first, which the asserts below check.
        SmvReader.Read(zweite);
        // The version read back follows AlteVersionVerwenden: 1.0.0 when it is set, 2.0.0
        // otherwise.
        Assert.Equal((version, "H1234567", "87654321", 42), (sendung.VersionHsToKv, sendung.Hochschulnummer, sendung.Dav, sendung.Dateifolgenummer));
        var gelesen = sendung.MeldungenAsEnumerable!.ToList();
        // Messages come back in the order they were written, each with its own record id.
        Assert.Equal([beginn.DatensatzId, ende.DatensatzId, storno.DatensatzId], gelesen.Select(m => m.DatensatzId));
        Assert.Equal((eMeldegrund.BeginnStudium, "A123456789", new DateTime(2026, 9, 15)), (gelesen[0].Meldegrund, gelesen[0].Kvnr, gelesen[0].DatumTag));
        Assert.Equal((eMeldegrund.EndeStudium, null, "Hauptstr.", "12345", new DateTime(2027, 3, 31)), (gelesen[1].Meldegrund, gelesen[1].Kvnr, gelesen[1].Strasse, gelesen[1].Plz, gelesen[1].DatumSemester));
        Assert.Equal((true, beginn.DatensatzId), (gelesen[2].IstStorno, gelesen[2].StornoDatensatzId));
    }

    [Fact]
    public void Krankenkassendatei_MitAllenMeldegruenden()
    {
        // Writes one file with each insurer reason in turn, the last being a cancellation of D1.
        // The fragments are joined and wrapped in a Verfahren element before KvDatei.Datei writes
        // the file.
        var datei = KvDatei.Datei(Path.Combine(dir, "TSMV0007"), string.Join("\n",
            KvDatei.Meldung("Meldegrund_10_Versicherungsstatus", "1", "D1"),
            KvDatei.Meldung("Meldegrund_10_Versicherungsstatus", "2", "D2"),
            KvDatei.Meldung("Meldegrund_11_Krankenkassenwechsel", "2026-10-01", "D3"),
            KvDatei.Meldung("Meldegrund_12_Zahlungsverzug_liegt_vor", "1", "D4"),
            KvDatei.Meldung("Meldegrund_13_Zahlungsverzug_liegt_nicht_vor", "1", "D5"),
            KvDatei.Meldung("Meldegrund_10_Versicherungsstatus", "1", "D6", stornoId: "D1")).Insert(0, "<Verfahren>\n") + "\n</Verfahren>");

        Assert.True(SmvReader.IstMeldungKrankenkasse(datei));
        var sendung = SmkReader.Read(datei);
        Assert.Equal(("87654321", "H1234567", 7, "SMV"), (sendung.Dav, sendung.Hochschulnummer, sendung.Dateifolgenummer, sendung.VerfahrensMerkmal));
        var m = sendung.MeldungenAsEnumerable!.ToList();
        // Reason 10 gives insured or not insured for values 1 and 2, reason 11 gives a change, and
        // reasons 12 and 13 give arrears and settlement. The cancellation still maps by its own
        // reason.
        Assert.Equal([eStatus.MeldungVersichert, eStatus.MeldungNichtVersichert, eStatus.MeldungWechsel, eStatus.MeldungVerzug, eStatus.MeldungBegleichung, eStatus.MeldungVersichert],
            m.Select(x => x.Status));
        Assert.Equal([eMeldegrund.Versicherungsstatus, eMeldegrund.Versicherungsstatus, eMeldegrund.Krankenkassenwechsel, eMeldegrund.ZahlungsverzugLiegtVor, eMeldegrund.ZahlungsverzugLiegtNichtVor, eMeldegrund.Versicherungsstatus],
            m.Select(x => x.Meldegrund));
        Assert.Equal([true, false], m.Take(2).Select(x => x.Student!.IstVersichert));
        // The change date, given in ISO form, is returned as dd.MM.yyyy text.
        Assert.Equal("01.10.2026", m[2].MeldegrundWert);
        Assert.Equal(("A123456789", "12345678"), (m[0].Kvnr, m[0].Student!.Krankenkasse));
        Assert.Equal((true, "D1"), (m[5].IstStorno, m[5].StornoDatensatzId));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Krankenkassendateien_MeldungenBleibenBeiIhrerDatei(bool v1)
    {
        // Each file holds one message with its own record id. When v1 is set, the file is written
        // in the format that reads back as version 1.0.0, as Verarbeitungsergebnis_Version1 shows.
        string Datei(string name, string id) =>
            KvDatei.Datei(Path.Combine(dir, name), "<Verfahren>\n" + KvDatei.Meldung("Meldegrund_10_Versicherungsstatus", "1", id, v1: v1) + "\n</Verfahren>", v1);
        var erste = SmkReader.Read(Datei("TSMV0010", "D1"));
        SmkReader.Read(Datei("TSMV0011", "D2"));
        // The first sending must keep only its own message after the second file has been read.
        var meldung = Assert.Single(erste.MeldungenAsEnumerable!);
        Assert.Equal(("D1", "A123456789", eStatus.MeldungVersichert), (meldung.DatensatzId, meldung.Kvnr, meldung.Status));
    }

    [Fact]
    public void Verarbeitungsergebnis_Version1()
    {
        const string body = "<Verarbeitungsergebnis Versionsnummer=\"1.0.0\">\n<Response_ID>R-1</Response_ID>\n<Fehlermeldungen>\n<Parser_Fehler>\n<Fehlertext_Parser>kaputt</Fehlertext_Parser>\n</Parser_Fehler>\n</Fehlermeldungen>\n</Verarbeitungsergebnis>";
        // A version 1.0.0 result carrying a parser error, from which the response id, the error
        // flag and the parser text are read.
        var sendung = SmkReader.Read(KvDatei.Datei(Path.Combine(dir, "TSMV0008"), body, v1: true));
        Assert.Equal("1.0.0", sendung.VersionKvToHs);
        Assert.Equal(("R-1", true, "kaputt"), (sendung.Verarbeitungsergebnis!.ResponseId, sendung.Verarbeitungsergebnis.IstFehler, sendung.Verarbeitungsergebnis.Fehlertext));
    }

    [Fact]
    public void DateiGegenSchema_GibtParserfehler()
    {
        // An unknown reason element fails the schema. IsValid returns errors, and Read throws an
        // SmvException whose message begins with the file name.
        var datei = KvDatei.Datei(Path.Combine(dir, "TSMV0009"), "<Verfahren>\n" + KvDatei.Meldung("Meldegrund_99_Unbekannt", "1", "D1") + "\n</Verfahren>");
        Assert.NotEmpty(SmkReader.IsValid(datei));
        var ex = Assert.Throws<SmvException>(() => SmkReader.Read(datei));
        Assert.StartsWith("Parserfehler für Datei 'TSMV0009'", ex.Message);
    }

    /// <summary>
    /// The templates of the debug mode, filled as VerarbeitungMock fills them.
    /// </summary>
    [Fact]
    public void ErgebnisUndFehlerXml()
    {
        // Copies a template from the Testdaten folder and fills its empty PackageFile and
        // PackageResponseID elements.
        string Fuellen(string vorlage)
        {
            var ziel = Path.Combine(dir, Path.GetFileName(vorlage));
            File.WriteAllText(ziel, File.ReadAllText(Path.Combine(Umgebung.Ordner("Testdaten"), vorlage))
                .Replace("<PackageFile></PackageFile>", "<PackageFile>TSMV0001</PackageFile>").Replace("<PackageResponseID></PackageResponseID>", "<PackageResponseID>R-9</PackageResponseID>"));
            return ziel;
        }

        var e = SmvReader.ReadErgebnisXml(Fuellen("TSMV0001.erg.xml"));
        Assert.Equal(("TSMV0001", "R-9"), (e.Filename, e.ResponseId));
        var f = SmvReader.ReadFehlerXml(Fuellen("TSMV0001.fhl.xml"));
        // All error fields other than PackageFile come from the template itself.
        Assert.Equal(["T-1", "T-2", "E001", "TSMV0001", "000001", "12345678", "87654321", "R-1"],
            new[] { f.TransportRequestID, f.TransportResponseID, f.TransportResponseCode, f.PackageFile, f.PackageFileNumber, f.PackageSenderID, f.PackageReceiverID, f.PackageRequestID });
    }
}
