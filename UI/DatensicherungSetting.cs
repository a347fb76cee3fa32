/*
 * Backup switch, target directory and AnzahlBackups read by App.Backup.
 */
namespace UI
{
    public class DatensicherungSetting
    {
        public bool Aktiviert { get; set; } = false;

        public string Verzeichnis { get; set; } = "";

        public int AnzahlBackups { get; set; } = 7;
    }
}
