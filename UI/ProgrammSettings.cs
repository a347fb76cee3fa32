/*
 * Program settings deserialised from appsettings.json by Settings.Load and never written back by
 * Settings.Save. Load overwrites Datenbank with Datenverzeichnis plus eSMV.db3, and
 * VerzeichnisAktuell is recomputed on each read.
 */
using System.IO;

namespace UI
{
    public class ProgrammSettings
    {
        public string Hochschulnummer { get; set; }

        public string Datenverzeichnis { get; set; } = "";

        public int MaxDatensaetze { get; set; } = 500;

        public string UriBeitragssatzdatei { get; set; } = "";

        public string DakotaProgramm { get; set; }

        public string DakotaSystem { get; set; }

        public string VerzeichnisAktuell => Path.Combine(Datenverzeichnis, "Aktuell");

        public string Verfahren { get; set; }

        public string VersionVerfahren { get; set; }

        public bool AlteVersionVerwenden { get; set; }

        public string Datenbank { get; set; }
    }
}
