/*
 * Builds a Config of paths from caller arguments, two registry values and keys in a Konfig.ini
 * file. ReadConfig resolves the executable and system folder, derives folders from the system
 * folder's parent and the caller's data directory, and reads four keys through ReadIni. It then
 * calls ValidiereConfig, which throws on the first missing path.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace Norbemex.Smv
{
    /// <summary>
    /// Holder for the paths that KonfigReader.ReadConfig fills; ReadConfig does not set
    /// HochschulNummer or GueltigBis.
    /// </summary>
    public class Config
    {
        public string DakotaExe { get; set; }
        public string AssistentExe { get; set; }
        public string DakotaLog { get; set; }
        public string DirEingang { get; set; }
        public string DirEingangArchiv { get; set; }
        public string DirAusgang { get; set; }
        public string DirAusgangArchiv { get; set; }
        public string DirImportFehler { get; set; }
        public string DirExtra { get; set; }
        public string DirDaten { get; set; }
        public string DirRückmeldungen { get; set; }
        public string DirVersand { get; set; }
        public string DirEingangVerschlüsselt { get; set; }
        public string DirBackup { get; set; }
        public string HochschulNummer { get; set; }
        public string GueltigBis { get; set; }
    }

    public class KonfigReader
    {
        public static Config ReadConfig(string datenverzeichnis, string dakotaExe = null, string dakotaSystem = null)
        {
            Config config = new Config();
            // Simulation mode depends only on whether the caller passed dakotaExe, not on what the
            // registry later returns.
            var isSimulation = dakotaExe == null;

            // If either argument is missing, both are replaced from the registry, so a lone
            // dakotaExe argument is discarded; GetValue returns null for an absent key or value.
            if (dakotaExe == null || dakotaSystem == null)
            {
                dakotaSystem = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\ITSG\\dakota\\dakota.ag", "System", null);
                dakotaExe = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\dakota20.exe", "", null);
            }

            if (dakotaExe == null)
            {
                throw new Exception("Das Programmverzeichnis von dakota konnte nicht gefunden werden. dakota ist evtl. nicht installiert.");
            }
            if (dakotaSystem == null)
            {
                throw new Exception("Das Systemverzeichnis von dakota konnte nicht gefunden werden. dakota ist evtl. nicht installiert.");
            }

            // For example, C:\Data\App\System gives C:\Data\App; GetParent returns null for a root
            // path.
            var dakotaDaten = Directory.GetParent(dakotaSystem)?.FullName; //ITSG MUSS Datenverzeichnis von dakota in 'ProgramData' haben

            if (dakotaDaten == null)
            {
                throw new Exception("Das Datenverzeichnis von dakota konnte nicht gefunden werden. dakota ist evtl. nicht installiert.");
            }

            config.DakotaExe = dakotaExe;
            // Assistent.exe is assumed to sit beside the executable, and nothing checks that it
            // exists.
            config.AssistentExe = Path.Combine(Path.GetDirectoryName(dakotaExe), "Assistent.exe");

            config.DirImportFehler = Path.Combine(datenverzeichnis, "Importfehler");

            // Outside simulation, input comes from "Versand" and output goes to "Empfangen"; in
            // simulation they are "Eingang" and "Ausgang". Each archive is a subfolder of its
            // folder.
            if (!isSimulation)
            {
                config.DirEingang = Path.Combine(datenverzeichnis, "Versand");
                config.DirEingangArchiv = Path.Combine(datenverzeichnis, "Versand", "Archiv");
                config.DirAusgang = Path.Combine(datenverzeichnis, "Empfangen");
                config.DirAusgangArchiv = Path.Combine(datenverzeichnis, "Empfangen", "Archiv");
            }
            else
            {
                config.DirEingang = Path.Combine(datenverzeichnis, "Eingang");
                config.DirEingangArchiv = Path.Combine(datenverzeichnis, "Eingang", "Archiv");
                config.DirAusgang = Path.Combine(datenverzeichnis, "Ausgang");
                config.DirAusgangArchiv = Path.Combine(datenverzeichnis, "Ausgang", "Archiv");
            }

            config.DirExtra = Path.Combine(dakotaDaten, "eXTra");
            config.DirEingangVerschlüsselt = Path.Combine(dakotaDaten, "Eingang verschlüsselt");

            config.DirVersand = Path.Combine(dakotaDaten, "Versand");

            string konfigIni = Path.Combine(dakotaSystem, "Konfig.ini");

            // Each call can abort ReadConfig, because ReadIni throws for an absent key and
            // File.ReadLines throws if Konfig.ini is missing.
            config.DirDaten = ReadIni(konfigIni, "DATEN");
            config.DirRückmeldungen = ReadIni(konfigIni, "ENCOUT");
            config.DakotaLog = ReadIni(konfigIni, "PROTO");
            config.DirBackup = ReadIni(konfigIni, "BACKUP");

            if (config.DakotaLog != null)
            {
                config.DakotaLog = Path.Combine(config.DakotaLog, "dakota.log");
            }


            ValidiereConfig(config);

            return config;
        }

        /// <summary>
        /// Checks only the executable and three folders, in this order; DirBackup, DirVersand and
        /// the input and output folders are never checked.
        /// </summary>
        private static void ValidiereConfig(Config config)
        {
            if (!File.Exists(config.DakotaExe))
            {
                throw new Exception($"Die Datei '{config.DakotaExe}' wurde nicht gefunden.");
            }

            if (!Directory.Exists(config.DirExtra))
            {
                throw new Exception($"Das Verzeichnis '{config.DirExtra}' wurde nicht gefunden.");
            }

            if (!Directory.Exists(config.DirDaten))
            {
                throw new Exception($"Das Verzeichnis '{config.DirDaten}' wurde nicht gefunden.");
            }

            if (!Directory.Exists(config.DirRückmeldungen))
            {
                throw new Exception($"Das Verzeichnis '{config.DirRückmeldungen}' wurde nicht gefunden.");
            }
        }

        /// <summary>
        /// Returns the value from the first line that starts exactly with key and '=', matched
        /// case-sensitively with no spaces allowed, regardless of ini sections.
        /// </summary>
        private static string ReadIni(string iniFile, string key)
        {
            foreach (var line in File.ReadLines(iniFile, Constant.DakotaIniEncoding))
            {
                if (line.StartsWith(key + "="))
                {
                    // Only the text between the first and second '=' is kept, so "DATEN=a=b"
                    // yields "a".
                    return line.Split('=')[1];
                }
            }

            throw new Exception($"Der Wert für '{key}' wurde in der Datei '{iniFile}' nicht gefunden.");
        }
    }

}
