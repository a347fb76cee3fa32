/*
 * Holds the program-wide configuration as static properties, filled from two JSON files and the
 * Dakota configuration. Load must run before anything reads them, and its steps depend on each
 * other. appsettings.json in the program folder supplies Datenverzeichnis, which locates the
 * database, editsettings.json and the Dakota config. Save writes back only EditSettings.
 */
using Norbemex.Smv;
using UI.EF;
using Norbemex.Smv.Crosscutting.Models;
using System.Text.Json;
using UI.Services;
using System;
using System.IO;

namespace UI;
public class Settings
{
    /// <summary>
    /// Variablen zum Speichern der Settings bzw. zum übergeben des Objekts <see cref="ProgrammSettings"/>
    /// </summary>
    public static EditSettings EditSettings { get; set; } = new();
    public static ProgrammSettings ProgrammSettings { get; set; } = new();
    public static Config Dakota { get; set; } = new();

    public static bool IstDebug { get; internal set; } = false;

    public static void Load()
    {
        try
        {
            var debugDir = Path.Combine(AppContext.BaseDirectory, "Testdaten");
            // Debug mode is on only when the Testdaten folder contains TSMV0001.erg.xml, the
            // template VerarbeitungMock copies for an accepted send.
            IstDebug = Directory.Exists(debugDir) && File.Exists(Path.Combine(debugDir, "TSMV0001.erg.xml"));

            ProgrammSettings = JsonSerializer.Deserialize<ProgrammSettings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));

            if (ProgrammSettings.AlteVersionVerwenden)
            {
                Norbemex.Smv.Verfahren.SmvWriter.AlteVersionVerwenden = true;
            }

            // Replaces any Datenbank value read from appsettings.json.
            ProgrammSettings.Datenbank = Path.Combine(ProgrammSettings.Datenverzeichnis, "eSMV.db3");
            eSMVContext.SetConnectionstring("Data Source=" + ProgrammSettings.Datenbank);

            EditSettings = JsonSerializer.Deserialize<EditSettings>(File.ReadAllText(Path.Combine(ProgrammSettings.Datenverzeichnis, "editsettings.json")));

            // The Dakota directories created below come from this config and must exist before
            // processing uses them.
            Dakota = KonfigReader.ReadConfig(ProgrammSettings.Datenverzeichnis, ProgrammSettings.DakotaProgramm, ProgrammSettings.DakotaSystem);
            Dakota.HochschulNummer = ProgrammSettings.Hochschulnummer;

            Dakota.GueltigBis = Funktionen.ErmittleZertifikatGueltigkeit(ProgrammSettings.DakotaSystem);

            Directory.CreateDirectory(Dakota.DirEingang);
            Directory.CreateDirectory(Dakota.DirEingangArchiv);
            Directory.CreateDirectory(Dakota.DirAusgang);
            Directory.CreateDirectory(Dakota.DirAusgangArchiv);
        }
        catch (Exception ex)
        {
            // Any failure in Load, including a missing appsettings.json, surfaces as this one
            // SmvException with the original as inner exception.
            throw new SmvException("Die Konfiguration ist fehlerhaft (editsettings.json)", ex);
        }
    }

    public static void Save()
    {
        JsonSerializerOptions options = new JsonSerializerOptions();
        options.WriteIndented = true;
        // Indented output keeps the file readable; ProgrammSettings and Dakota are never written.
        string serialized = JsonSerializer.Serialize(EditSettings, options);
        File.WriteAllText(Path.Combine(ProgrammSettings.Datenverzeichnis, "editsettings.json"), serialized);
    }
}
