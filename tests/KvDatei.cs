/*
 * Produces insurer report files as XML text. Meldung returns one report in the 2.0.0 layout and
 * rewrites it into the 1.0.0 layout when v1 is set. Datei wraps such text in a KVTOHS envelope
 * with a sending header and writes it to a path. The KV and tns prefixes inside a report resolve
 * only within that envelope, and the envelope's KV namespace depends on Datei's own v1 flag.
 */
namespace Norbemex.Smv.Tests;

/// <summary>
/// Builds small insurer files (KVTOHS) of version 2.0.0 or 1.0.0.
/// </summary>
internal static class KvDatei
{
    /// <summary>
    /// Namespace bound to the tns prefix; the envelope declares it the same way for both versions.
    /// </summary>
    private const string Basis = "http://www.gkv-datenaustausch.de/Grundsaetze_Technik/XML/Basistypen";

    /// <summary>
    /// grund becomes the element name KV:{grund} and wert its text, id fills Datensatz_ID, and a
    /// non-null stornoId adds a Stornierung block that points at that earlier record.
    /// </summary>
    public static string Meldung(string grund, string wert, string id, string? stornoId = null, bool v1 = false)
    {
        // A null stornoId leaves an empty line, so an ordinary report carries no Stornierung
        // element at all.
        var text = $"""
            <KV:Meldung_Krankenkassen Versionsnummer="2.0.0">
              <KV:Kommunikationsdaten>
                <tns:Datum_Erstellung>2026-11-02T10:00:00</tns:Datum_Erstellung>
                <tns:Betriebsnummer_Krankenkasse>12345678</tns:Betriebsnummer_Krankenkasse>
                <tns:Absendernummer_Hochschule>H1234567</tns:Absendernummer_Hochschule>
                <tns:Datensatz_ID>{id}</tns:Datensatz_ID>
                {(stornoId == null ? "" : $"<tns:Stornierung><tns:Stornokennzeichen>J</tns:Stornokennzeichen><tns:Datensatz_ID_Ursprungsmeldung>{stornoId}</tns:Datensatz_ID_Ursprungsmeldung></tns:Stornierung>")}
              </KV:Kommunikationsdaten>
              <KV:Angaben_Student>
                <tns:Familienname>Muster</tns:Familienname>
                <tns:Vorname>Eva</tns:Vorname>
                <tns:Geburtsdatum>2001-02-03</tns:Geburtsdatum>
                <tns:Angaben_Identifikation><tns:KVNR>A123456789</tns:KVNR></tns:Angaben_Identifikation>
              </KV:Angaben_Student>
              <KV:{grund}>{wert}</KV:{grund}>
            </KV:Meldung_Krankenkassen>
        """;
        // For 1.0.0 the version moves from an attribute to a leading child element, and the KVNR
        // loses its Angaben_Identifikation wrapper and gains an empty Anschrift after it; both
        // Replace calls match exact fragments of the template, so a change to that text can leave
        // the output in the 2.0.0 form without any error.
        return !v1 ? text : text.Replace(" Versionsnummer=\"2.0.0\">", "><KV:Versionsnummer>1.0.0</KV:Versionsnummer>")
            .Replace("<tns:Angaben_Identifikation><tns:KVNR>A123456789</tns:KVNR></tns:Angaben_Identifikation>", "<tns:KVNR>A123456789</tns:KVNR><tns:Anschrift/>");
    }

    public static string Datei(string pfad, string body, bool v1 = false)
    {
        // Picks the root namespace, the version string and the Verfahrensmerkmal element together;
        // for 1.0.0 that element is an empty string, so the Vorlaufsatz has no such child.
        var (ns, version, merkmal) = v1
            ? ("http://www.gkv-datenaustausch.de/XMLSchema/KVTOHS/01", "1.0.0", "")
            : ("http://www.gkv-datenaustausch.de/XMLSchema/KV_Header_KVTOHS_V2_0_0/2.0", "2.0.0", "<Verfahrensmerkmal>SMV</Verfahrensmerkmal>");
        // body is inserted unchanged inside Sendungs_Body, so it must already be well-formed XML
        // using the declared prefixes; an existing file at pfad is overwritten.
        File.WriteAllText(pfad, $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <KVTOHS xmlns="{ns}" xmlns:KV="http://www.gkv-datenaustausch.de/XMLSchema/Meldung_Krankenkassen/{(v1 ? "01" : "2.0")}" xmlns:tns="{Basis}" Versionsnummer="{version}">
              <SendungsHeaderKVTOHS Versionsnummer="{version}">
                <Vorlaufsatz>
                  {merkmal}
                  <Absendernummer>87654321</Absendernummer>
                  <Empfaengernummer>H1234567</Empfaengernummer>
                  <Datum_Erstellung>2026-11-02T10:00:00</Datum_Erstellung>
                  <Dateifolgenummer>000007</Dateifolgenummer>
                </Vorlaufsatz>
              </SendungsHeaderKVTOHS>
              <Sendungs_Body>
            {body}
              </Sendungs_Body>
            </KVTOHS>
            """);
        return pfad;
    }
}
