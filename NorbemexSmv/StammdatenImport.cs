/*
 * Builds routings from a zipped XML master data file, loaded either through a URL whose answer
 * names the archive or from a local zip path. The archive's first entry is deserialized into
 * Stammdatendatei and stored in a field. Each Einzugsstelle with transfer data is then turned into
 * RoutingKasseDav entries by following successor numbers through the Datenannahmestelle list. The
 * field must be set before routing starts, because the recursive lookup reads it and not its
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Norbemex.Smv;

public class StammdatenImport
{
    #region Instanzvariablen
    private Stammdatendatei? stammdatendatei;
    #endregion

    /// <summary>
    /// Runs the steps in order: fetch the archive address, download, unzip and deserialize, then
    /// route; any exception along the way is traced and gives null.
    /// </summary>
    public Stammdaten? GetStammdaten(string urlNorbemex)
    {
        try
        {
            var uri = GetUriStammdatendatei(urlNorbemex);
            var fileStream = DownloadFile(uri);
            this.stammdatendatei = UnZipArchive(fileStream);
            var routings = this.ProcessStammdatendatei(this.stammdatendatei);
            return new Stammdaten(this.stammdatendatei, routings);
        }
        catch (Exception e)
        {
            Trace.Fehler($"Fehler beim Import der Stammdatendatei: {e}");
            return null;
        }
    }

    /// <summary>
    /// Same pipeline without the network steps, but exceptions here are not caught and reach the
    /// caller.
    /// </summary>
    public Stammdaten GetStammdatenLokal(string zip)
    {
        var fileStream = new MemoryStream(File.ReadAllBytes(zip));
        this.stammdatendatei = UnZipArchive(fileStream);
        var routings = ProcessStammdatendatei(this.stammdatendatei);
        return new Stammdaten(this.stammdatendatei, routings);
    }

    /// <summary>
    /// Collects routings per Einzugsstelle in file order; entries without Adressdaten or with an
    /// empty DFUE list add nothing.
    /// </summary>
    private List<RoutingKasseDav> ProcessStammdatendatei(Stammdatendatei? stammdatendatei)
    {
        var result = new List<RoutingKasseDav>();
        foreach (var krankenkasse in stammdatendatei.Krankenkassen)
        {
            if (krankenkasse.Adressdaten?.Uebertragungsdaten != null && krankenkasse.Adressdaten.Uebertragungsdaten.Count >= 1)
            {
                var routings = this.GetRouting(krankenkasse);
                result.AddRange(routings);
            }
        }

        return result;
    }

    /// <summary>
    /// Recursive. Only points whose number matches dav, ignoring case, and that have a successor
    /// produce entries, and the chain's last point gets one from its own start, open-ended.
    /// Example: X→Y, Y→Z, Z without successor gives entries for X, Y and Z.
    /// </summary>
    private List<RoutingKasseDav> GetDavReplacement(string kasse, string nachfolger, string dav)
    {
        var replacements = new List<RoutingKasseDav>();
        foreach (var datenannahmestelle in stammdatendatei.Datenannahmestellen)
        {
            if (String.Compare(dav, datenannahmestelle.Betriebsnummer, StringComparison.InvariantCultureIgnoreCase) == 0 && !String.IsNullOrWhiteSpace(datenannahmestelle.NachfolgeBetriebsNummer))
            {
                var routing = new RoutingKasseDav
                {
                    Kasse = kasse,
                    Nachfolger = nachfolger,
                    Dav = datenannahmestelle.Betriebsnummer,
                    ValidFrom = GetDate(datenannahmestelle.GueltigAb, Constant.DatabaseDateTimeMinValue),
                    ValidUntil = GetDate(datenannahmestelle.GueltigBis, DateTime.MaxValue)
                };

                replacements.Add(routing);

                // Example: X→Y where Y has no successor; the call for Y returns an empty list, so
                // the branch below adds Y's open-ended entry.
                var nachfolgeReplacements = GetDavReplacement(kasse, nachfolger, datenannahmestelle.NachfolgeBetriebsNummer);
                replacements.AddRange(nachfolgeReplacements);
                if (nachfolgeReplacements.Count < 1)
                {
                    // Uses the first point listed under the successor number; if none is listed,
                    // its start falls back to Constant.DatabaseDateTimeMinValue.
                    var letzte = stammdatendatei.Datenannahmestellen.FirstOrDefault(x => String.Compare(datenannahmestelle.NachfolgeBetriebsNummer, x.Betriebsnummer, StringComparison.InvariantCultureIgnoreCase) == 0);
                    replacements.Add(AddRouting(kasse, nachfolger, GetDate(letzte?.GueltigAb, Constant.DatabaseDateTimeMinValue), DateTime.MaxValue, datenannahmestelle.NachfolgeBetriebsNummer));
                }
            }
        }

        return replacements;
    }

    /// <summary>
    /// The guard repeats the caller's check, so a Kasse without DFUE items yields an empty list
    /// even when this is called on its own.
    /// </summary>
    private IEnumerable<RoutingKasseDav> GetRouting(Einzugsstelle krankenkasse)
    {
        var result = new List<RoutingKasseDav>();

        if (krankenkasse.Adressdaten?.Uebertragungsdaten == null || krankenkasse.Adressdaten.Uebertragungsdaten.Count < 1)
        {
            return result;
        }

        // Es kann vorkommen, dass die Datenannahmestelle eine Nachfolger Nummer hat, die wiederum eine Nachfolger Nummer hat.
        // Dieser Prozess macht sich auf die Suche nach der jeweils aktuellen Datenannahmestelle.
        foreach (var item in krankenkasse.Adressdaten.Uebertragungsdaten)
        {
            // A missing Davbn element passes null as the number.
            var replacements = GetDavReplacement(krankenkasse.BetriebsNummer, krankenkasse.NachfolgeBetriebsNummer, item.DavEntschluesselung?.Betriebsnummer);

            // The successor chain is taken as it is; a direct, open-ended routing is added only
            // when no successor chain exists.
            result.AddRange(replacements);
            if (replacements.Count < 1)
            {
                result.Add(AddRouting(krankenkasse.BetriebsNummer, krankenkasse.NachfolgeBetriebsNummer, GetDate(item.GueltigAb, Constant.DatabaseDateTimeMinValue), DateTime.MaxValue, item.DavEntschluesselung?.Betriebsnummer));
            }
        }

        return result;
    }

    /// <summary>
    /// Only builds the entry; a blank dav gives an entry with every property at its default, and
    /// callers still add that entry to their lists.
    /// </summary>
    private static RoutingKasseDav AddRouting(string kasse, string nachfolger, DateTime validFrom, DateTime? validUntil, string dav)
    {
        var routing = new RoutingKasseDav
        {
            Kasse = kasse,
            Nachfolger = nachfolger,
            ValidFrom = validFrom,
            ValidUntil = validUntil,
            Dav = dav
        };

        if (string.IsNullOrWhiteSpace(routing.Dav))
        {
            return new RoutingKasseDav();
        }

        return routing;
    }

    /// <summary>
    /// Null and DateTime.MinValue both count as missing, since an absent non-nullable DateTime
    /// attribute stays at its default; GetDate(null, DateTime.MaxValue) returns DateTime.MaxValue.
    /// </summary>
    private DateTime GetDate(DateTime? value, DateTime defaultDateTime)
    {
        if (!value.HasValue || value.Value == DateTime.MinValue)
        {
            return defaultDateTime;
        }

        return value.Value;
    }

    /// <summary>
    /// Reads only the first archive entry and returns null when the archive has no entries.
    /// </summary>
    private Stammdatendatei? UnZipArchive(MemoryStream file)
    {
        using var archive = new ZipArchive(file);
        if (archive.Entries.Count == 0) return null;
        using var stream = archive.Entries[0].Open();
        using var sr = new StreamReader(stream);
        var text = sr.ReadToEnd();
        // The text is parsed twice: first for the root namespace, then for deserialization with
        // that namespace as the default, so the file maps onto Stammdatendatei whatever namespace
        // it declares, or none.
        var ns = GetNamespace(text);
        var serializer = new XmlSerializer(typeof(Stammdatendatei), ns);
        using var reader = new StringReader(text);
        var stammdatendatei = (Stammdatendatei)serializer.Deserialize(reader);
        // The file name comes from the zip entry and not from the XML.
        stammdatendatei.Dateiname = archive.Entries[0].Name;

        return stammdatendatei;
    }

    private string GetNamespace(string xml)
    {
        return XDocument.Parse(xml).Root?.Name.NamespaceName ?? string.Empty;
    }

    /// <summary>
    /// Blocks on the request and keeps the whole response body in memory.
    /// </summary>
    private MemoryStream DownloadFile(string? uri)
    {
        using var httpClient = new HttpClient();
        return new MemoryStream(httpClient.GetByteArrayAsync(uri).Result);
    }

    /// <summary>
    /// The first URL answers with the archive address as its body, which may be wrapped in double
    /// quotes; Trim removes them, so "a.zip" with quotes becomes a.zip.
    /// </summary>
    private string GetUriStammdatendatei(string urlNorbemex)
    {
        using var httpClient = new HttpClient();
        var response = httpClient.GetAsync(urlNorbemex).Result;
        var uri = response.Content.ReadAsStringAsync().Result;
        return uri?.Trim('"') ?? string.Empty;
    }
}
