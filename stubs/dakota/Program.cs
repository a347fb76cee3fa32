// Stand-in for the host program dakota (and for Assistent.exe and SupportAssistent.exe beside it), which
// cannot be had here. Like the real one it finds its data folder by itself, from dakota.ini beside it
// (System=<folder>). It exchanges files in that folder's layout: System/Konfig.ini (DATEN, ENCOUT, PROTO,
// BACKUP), System/Zertifikat.ini (SELECTED), System/BN<number>/Zert.ini, eXTra/ and, for what the
// insurers would send, Warteschlange/. "dakota -setup <folder> <number>" lays that folder out.
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

var latin1 = Encoding.Latin1;
var programm = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "dakota");
var aufruf = string.Join(' ', args);
var ini = Path.Combine(AppContext.BaseDirectory, "dakota.ini");
var notiz = "";

if (args.Length == 3 && args[0] == "-setup")
    return Einrichten(Path.GetFullPath(args[1]), args[2]);

var system = Lies(ini, "System");
var konfig = system == null ? null : Path.Combine(system, "Konfig.ini");
if (konfig == null || !File.Exists(konfig))
    return 30;

var daten = Lies(konfig, "DATEN")!;
var encout = Lies(konfig, "ENCOUT")!;
var proto = Lies(konfig, "PROTO")!;
var backup = Lies(konfig, "BACKUP")!;
var basis = Directory.GetParent(system!)!.FullName;
var extra = Path.Combine(basis, "eXTra");
var warteschlange = Path.Combine(basis, "Warteschlange");

var code = programm switch
{
    "Assistent" when aufruf == "-backupx" => Sichern(),
    "SupportAssistent" => Analyse(),
    "Assistent" => 14,
    _ => args switch
    {
        ["-s"] => 0,
        ["-z", var zertifikat] => Zertifikat(zertifikat),
        ["-staup"] => 0,
        ["-x"] => Verarbeiten(),
        ["-k"] => Kurzprotokoll(),
        _ => 14
    }
};
Directory.CreateDirectory(proto);
File.AppendAllText(Path.Combine(proto, "dakota.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {programm} {aufruf} {notiz}: {code}{Environment.NewLine}");
return code;

static string? Lies(string datei, string schluessel) => !File.Exists(datei) ? null :
    File.ReadLines(datei, Encoding.Latin1).Where(z => z.StartsWith(schluessel + "=")).Select(z => z[(schluessel.Length + 1)..]).FirstOrDefault();

int Einrichten(string ordner, string nummer)
{
    var sys = Path.Combine(ordner, "System");
    Directory.CreateDirectory(Path.Combine(sys, "BN" + nummer));
    foreach (var unter in new[] { "Daten", "Encout", "Protokoll", "Backup", "eXTra", "Warteschlange" })
        Directory.CreateDirectory(Path.Combine(ordner, unter));
    File.WriteAllLines(Path.Combine(sys, "Konfig.ini"), [$"DATEN={Path.Combine(ordner, "Daten")}", $"ENCOUT={Path.Combine(ordner, "Encout")}",
        $"PROTO={Path.Combine(ordner, "Protokoll")}", $"BACKUP={Path.Combine(ordner, "Backup")}"], latin1);
    File.WriteAllText(Path.Combine(sys, "Zertifikat.ini"), $"SELECTED=BN{nummer}{Environment.NewLine}", latin1);
    File.WriteAllText(Path.Combine(sys, "BN" + nummer, "Zert.ini"), $"VALIDUNTIL={DateTime.Today.AddYears(1):dd.MM.yyyy}{Environment.NewLine}", latin1);
    File.WriteAllText(ini, $"System={sys}{Environment.NewLine}", latin1);
    return 0;
}

int Zertifikat(string zertifikat)
{
    if (!Directory.Exists(Path.Combine(system!, zertifikat)))
        return 20;
    File.WriteAllText(Path.Combine(system!, "Zertifikat.ini"), $"SELECTED={zertifikat}{Environment.NewLine}", latin1);
    return 0;
}

int Verarbeiten()
{
    var dateien = Directory.Exists(daten) ? Directory.GetFiles(daten) : [];
    if (dateien.Length == 0)
        return 2;

    Directory.CreateDirectory(extra);
    notiz = string.Join(' ', dateien.Select(Path.GetFileName));
    var code = 0;
    foreach (var datei in dateien)
    {
        var name = Path.GetFileName(datei);
        if (name.EndsWith(".qit.xml"))
            File.Delete(datei); // a receipt going back to the insurer
        else if (name == "Statusabfrage.xml")
        {
            Abholen();
            File.Delete(datei);
        }
        else if (!Senden(datei))
        {
            File.WriteAllText(Path.Combine(extra, name + ".fhl.xml"), new XElement("Fehlerprotokoll",
                new XElement("TransportRequestID", Guid.NewGuid()), new XElement("TransportResponseID", Guid.NewGuid()),
                new XElement("TransportResponseCode", "E001"), new XElement("TransportResponseInfo", "Die Datei ist keine lesbare Datei an eine Krankenkasse."),
                new XElement("PackageFile", name), new XElement("PackageFileNumber", ""), new XElement("PackageSenderID", ""),
                new XElement("PackageReceiverID", ""), new XElement("PackageRequestID", Guid.NewGuid())).ToString());
            code = 4;
        }
    }
    return code;
}

// A university file is "sent": its receipt goes to eXTra and the insurer's processing result waits for
// the next status request.
bool Senden(string datei)
{
    XElement wurzel;
    try { wurzel = XDocument.Load(datei).Root!; }
    catch (Exception) { return false; }
    string? Wert(string element) => wurzel.Descendants().FirstOrDefault(e => e.Name.LocalName == element)?.Value;
    var (absender, empfaenger, folgenummer) = (Wert("Absendernummer"), Wert("Empfaengernummer"), Wert("Dateifolgenummer"));
    var name = Path.GetFileName(datei);
    if (wurzel.Name.LocalName != "HSTOKV" || absender == null || empfaenger == null || folgenummer == null || name.Length < 5)
        return false;

    var responseId = Guid.NewGuid().ToString();
    var gesendet = Directory.CreateDirectory(Path.Combine(system!, "Gesendet")).FullName;
    var nummer = Directory.GetFiles(gesendet).Length + 1;
    File.Copy(datei, Path.Combine(gesendet, $"{nummer:000000}_{name}"));
    File.WriteAllText(Path.Combine(extra, name + ".erg.xml"),
        new XElement("Ergebnisprotokoll", new XElement("PackageFile", name), new XElement("PackageResponseID", responseId)).ToString());

    var version = wurzel.Attribute("Versionsnummer")?.Value;
    XNamespace ns = version == "1.0.0" ? "http://www.gkv-datenaustausch.de/XMLSchema/KVTOHS/01" : "http://www.gkv-datenaustausch.de/XMLSchema/KV_Header_KVTOHS_V2_0_0/2.0";
    var merkmal = version == "1.0.0" ? null : new XElement(ns + "Verfahrensmerkmal", Wert("Verfahrensmerkmal"));
    var ergebnis = new XElement(ns + "KVTOHS", new XAttribute("Versionsnummer", version ?? ""),
        new XElement(ns + "SendungsHeaderKVTOHS", new XAttribute("Versionsnummer", version ?? ""),
            new XElement(ns + "Vorlaufsatz", merkmal, new XElement(ns + "Absendernummer", empfaenger), new XElement(ns + "Empfaengernummer", absender),
                new XElement(ns + "Datum_Erstellung", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")), new XElement(ns + "Dateifolgenummer", nummer.ToString("000000")))),
        new XElement(ns + "Sendungs_Body", new XElement(ns + "Verarbeitungsergebnis", new XAttribute("Versionsnummer", version ?? ""),
            new XElement(ns + "Response_ID", responseId),
            new XElement(ns + "Weiterleitungsbestaetigung", new XElement(ns + "Dateifolgenummer_Original", folgenummer)))));
    Directory.CreateDirectory(warteschlange);
    new XDocument(ergebnis).Save(Path.Combine(warteschlange, name[..5] + (nummer % 1000).ToString("000")));
    return true;
}

// A status request fetches everything waiting: one folder per sender in ENCOUT, one receipt per file in eXTra.
void Abholen()
{
    if (!Directory.Exists(warteschlange))
        return;
    foreach (var datei in Directory.GetFiles(warteschlange))
    {
        string absender;
        try { absender = XDocument.Load(datei).Root!.Descendants().First(e => e.Name.LocalName == "Absendernummer").Value; }
        catch (Exception) { absender = "unbekannt"; }
        var name = Path.GetFileName(datei);
        Directory.CreateDirectory(Path.Combine(encout, absender));
        File.Move(datei, Path.Combine(encout, absender, name), true);
        File.WriteAllText(Path.Combine(extra, name + ".qit.xml"), new XElement("Quittung", new XElement("PackageFile", name), new XElement("Absender", absender)).ToString());
    }
}

int Sichern()
{
    Directory.CreateDirectory(backup);
    var zip = Path.Combine(backup, $"dakota_{DateTime.Today:yyyyMMdd}.zip");
    File.Delete(zip);
    ZipFile.CreateFromDirectory(system!, zip);
    return 0;
}

int Kurzprotokoll()
{
    var log = Path.Combine(proto, "dakota.log");
    Console.Write(File.Exists(log) ? File.ReadAllText(log) : "");
    return 0;
}

int Analyse()
{
    Directory.CreateDirectory(proto);
    ZipFile.CreateFromDirectory(proto, Path.Combine(basis, $"Analyse_{DateTime.Now:yyyyMMddHHmmss}.zip"));
    return 0;
}
