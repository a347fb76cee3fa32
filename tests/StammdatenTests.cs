/*
 * Builds one master-data XML with insurers, data acceptance offices, successor numbers and
 * validity ranges, and packs it into a zip. The first test serves the zip through a local
 * HttpListener that first answers with its address, reads it from a file as well, and expects the
 * same routings both ways. The second test imports the local copy into a new database and checks
 * that the insurer, office and routing tables hold only the imported rows. The seeded rows with
 * number 99999999 are expected to disappear.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UI.EF;
using Xunit;

namespace Norbemex.Smv.Tests;

public class StammdatenTests
{
    /// <summary>
    /// The cases cover an insurer with one DFUE entry without Davbn, an insurer with a successor
    /// whose DAV has two successors of its own with separate ranges, an insurer without DFUE, and a
    /// second entry for 10000001.
    /// </summary>
    private const string Datei = """
        <?xml version="1.0" encoding="UTF-8"?>
        <Stammdatendatei xmlns="urn:test:stammdaten">
          <Einzugsstelle bbnr="10000001" gueltig_ab="2020-01-01">
            <Adressdaten>
              <Kurzbezeichnung>Kasse Eins</Kurzbezeichnung>
              <DFUE gueltig_ab="2021-01-01" letzte_aenderung="2021-01-01"><Davbn bbnr="20000001"/><Astbn bbnr="20000001"/></DFUE>
              <DFUE gueltig_ab="2021-01-01" letzte_aenderung="2021-01-01"><Astbn bbnr="20000001"/></DFUE>
            </Adressdaten>
          </Einzugsstelle>
          <Einzugsstelle bbnr="10000002" nachfolge_bn="10000001">
            <Adressdaten>
              <Kurzbezeichnung>Kasse Zwei</Kurzbezeichnung>
              <DFUE gueltig_ab="2021-01-01" letzte_aenderung="2021-01-01"><Davbn bbnr="20000002"/></DFUE>
            </Adressdaten>
          </Einzugsstelle>
          <Einzugsstelle bbnr="10000003"><Adressdaten><Kurzbezeichnung>Ohne DFUE</Kurzbezeichnung></Adressdaten></Einzugsstelle>
          <Einzugsstelle bbnr="10000001"><Adressdaten><Kurzbezeichnung>Doppelt</Kurzbezeichnung></Adressdaten></Einzugsstelle>
          <Datenannahmestelle bbnr="20000001"><Davbz>DAV Eins</Davbz></Datenannahmestelle>
          <Datenannahmestelle bbnr="20000002" nachfolge_bn="20000003"><Davbz>DAV alt</Davbz><Dav_Gueltig_Ab>2019-01-01</Dav_Gueltig_Ab><Dav_Gueltig_Bis>2022-12-31</Dav_Gueltig_Bis></Datenannahmestelle>
          <Datenannahmestelle bbnr="20000003" nachfolge_bn="20000004"><Davbz>DAV mittel</Davbz><Dav_Gueltig_Ab>2023-01-01</Dav_Gueltig_Ab><Dav_Gueltig_Bis>2023-12-31</Dav_Gueltig_Bis></Datenannahmestelle>
          <Datenannahmestelle bbnr="20000004"><Davbz>DAV neu</Davbz><Dav_Gueltig_Ab>2024-01-01</Dav_Gueltig_Ab></Datenannahmestelle>
        </Stammdatendatei>
        """;

    /// <summary>
    /// The archive has to be disposed before ToArray, because only then is the zip directory
    /// written into the stream.
    /// </summary>
    private static byte[] Zip()
    {
        using var stream = new MemoryStream();
        using (var archiv = new ZipArchive(stream, ZipArchiveMode.Create))
        using (var eintrag = new StreamWriter(archiv.CreateEntry("Stammdaten_2026.xml").Open()))
            eintrag.Write(Datei);
        return stream.ToArray();
    }

    /// <summary>
    /// Formats each routing as Kasse&gt;Nachfolger&gt;Dav followed by the start and end; a null end
    /// prints as nothing.
    /// </summary>
    private static string Routings(Stammdaten stammdaten) =>
        string.Join("; ", stammdaten.Routings.Select(r => $"{r.Kasse}>{r.Nachfolger}>{r.Dav} {r.ValidFrom:yyyy-MM-dd}-{r.ValidUntil:yyyy-MM-dd}"));

    [Fact]
    public void Import_VonAdresse_UndLokal_GebenDieselbenRoutings()
    {
        // Binding port 0 lets the system choose a free port, which is released again so
        // HttpListener can take it.
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        var port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        var basis = $"http://127.0.0.1:{port}/";
        using var server = new HttpListener();
        server.Prefixes.Add(basis);
        server.Start();
        // Answers requests in the background: /uri returns a JSON string with the zip address,
        // /stammdaten.zip returns the archive, and any other path gets 404 with an empty body.
        _ = Task.Run(() =>
        {
            while (server.IsListening)
            {
                var kontext = server.GetContext();
                var antwort = kontext.Request.Url!.AbsolutePath switch
                {
                    "/uri" => Encoding.UTF8.GetBytes($"\"{basis}stammdaten.zip\""),
                    "/stammdaten.zip" => Zip(),
                    _ => null
                };
                kontext.Response.StatusCode = antwort == null ? 404 : 200;
                kontext.Response.OutputStream.Write(antwort ?? []);
                kontext.Response.Close();
            }
        });

        // Requesting /uri gives the address, from which the zip is fetched and read.
        var vonAdresse = new StammdatenImport().GetStammdaten(basis + "uri")!;
        var zip = Path.Combine(Directory.CreateTempSubdirectory().FullName, "stammdaten.zip");
        File.WriteAllBytes(zip, Zip());
        var lokal = new StammdatenImport().GetStammdatenLokal(zip);

        // 10000002's DAV chain 20000002, 20000003, 20000004 becomes three routings, each with its
        // DAV's own range and successor 10000001. 10000001's DFUE with Davbn gives one open-ended
        // routing, and its DFUE without Davbn gives an empty routing with default dates. The
        // insurer without DFUE and the second 10000001 entry give none.
        const string erwartet = "10000001>>20000001 2021-01-01-9999-12-31; >> 0001-01-01-; 10000002>10000001>20000002 2019-01-01-2022-12-31; 10000002>10000001>20000003 2023-01-01-2023-12-31; 10000002>10000001>20000004 2024-01-01-9999-12-31";
        Assert.Equal(erwartet, Routings(vonAdresse));
        Assert.Equal(erwartet, Routings(lokal));
        Assert.Equal("Stammdaten_2026.xml", vonAdresse.Stammdatendatei.Dateiname);
        // An address that answers 404 is expected to give null rather than an exception.
        Assert.Null(new StammdatenImport().GetStammdaten(basis + "fehlt"));
        server.Stop();
    }

    [Fact]
    public void ImportRoutingKasseDav_ErsetztDieDreiTabellen()
    {
        // The seeded 99999999 rows must be gone after the import, in all three tables.
        DatenbankTests.NeueDatenbank();
        using (var context = new eSMVContext())
        {
            context.Krankenkassen.Add(new Krankenkasse { Betriebsnummer = "99999999" });
            context.Annahmestellen.Add(new Annahmestelle { Betriebsnummer = "99999999", Bezeichnung = "alt" });
            context.RoutingKasseDavs.Add(new UI.EF.RoutingKasseDav { Kasse = "99999999", Dav = "99999999", GueltigAb = new DateTime(2020, 1, 1) });
            context.SaveChanges();
        }
        var zip = Path.Combine(Directory.CreateTempSubdirectory().FullName, "stammdaten.zip");
        File.WriteAllBytes(zip, Zip());

        eSMVContext.ImportRoutingKasseDav(new StammdatenImport().GetStammdatenLokal(zip));

        using var kontext = new eSMVContext();
        var kassen = kontext.Krankenkassen.OrderBy(k => k.Betriebsnummer).ToList();
        // The second 10000001 entry adds no row and does not replace the first entry's name.
        Assert.Equal(["10000001 Kasse Eins", "10000002 Kasse Zwei", "10000003 Ohne DFUE"], kassen.Select(k => k.ToString()));
        // Only 10000001 has a gueltig_ab on the Einzugsstelle itself.
        Assert.Equal([new DateTime(2020, 1, 1), null, null], kassen.Select(k => k.GueltigAb));
        Assert.Equal("10000001", kassen[1].NachfolgeBetriebsnummer);
        Assert.Equal(["20000001", "20000002", "20000003", "20000004"], kontext.Annahmestellen.OrderBy(a => a.Betriebsnummer).Select(a => a.Betriebsnummer));
        // Five routings, one for each routing the reader returned, including the empty one.
        Assert.Equal(5, kontext.RoutingKasseDavs.Count());
        // The empty routing of the entry without Davbn is stored; a condition on its key leaves it out, as in Versand.
        var routings = kontext.RoutingKasseDavs.Where(r => r.Dav != "").OrderBy(r => r.GueltigAb).ToList();
        // Sorted by start, the oldest DAV of the chain comes before 10000001's routing.
        Assert.Equal([("10000002", "20000002"), ("10000001", "20000001"), ("10000002", "20000003"), ("10000002", "20000004")], routings.Select(r => (r.Kasse!, r.Dav!)));
        // The end date comes from that DAV's Dav_Gueltig_Bis.
        Assert.Equal(new DateTime(2022, 12, 31), routings[0].GueltigBis);
    }
}
