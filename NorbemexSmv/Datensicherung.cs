/*
 * Makes zip backups of a data directory: the tree is copied into a new temporary folder, that copy
 * is zipped to the backup file, and the temporary folder is removed afterwards even when copying
 * or zipping fails. One overload writes to a given file and replaces it if it exists. The other
 * writes today's dated archive into a target folder at most once per day, then deletes older dated
 * archives beyond a kept count.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Norbemex.Smv;

public class Datensicherung {

    public static string GetDateiname() {
        // Zero-padded year, month and day make string order match date order, which the pruning
        // sort depends on.
        return $"eSMV_Sicherung_{DateTime.Today.ToString("yyyy_MM_dd")}.zip";
    }

    public static void Sichern(string dirDaten, string dateiBackup) {
        if (!Directory.Exists(dirDaten)) {
            throw new Exception($"Das zu sichernde Verzeichnis '{dirDaten}' wurde nicht gefunden");
        }

        if (File.Exists(dateiBackup)) {
            File.Delete(dateiBackup);
        }

        ErstelleArchiv(dirDaten, dateiBackup);
    }

    public static void Sichern(string dirDaten, string dirZiel, int maxBackups) {
        if (!Directory.Exists(dirDaten)) {
            throw new Exception($"Das zu sichernde Verzeichnis '{dirDaten}' wurde nicht gefunden");
        }
        if (!Directory.Exists(dirZiel)) {
            Directory.CreateDirectory(dirZiel);
        }

        var dateiBackup = Path.Combine(dirZiel, GetDateiname());
        // If today's archive already exists, the method returns without creating a new one or
        // pruning.
        if (File.Exists(dateiBackup)) {
            return;
        }

        // Pruning runs only after the archive is created, so a failed backup keeps the old ones.
        ErstelleArchiv(dirDaten, dateiBackup);
        LoescheAlteDateien(dirZiel, maxBackups);
    }

    private static void ErstelleArchiv(string dirDaten, string dateiBackup) {
        var tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        try {
            KopiereVerzeichnis(dirDaten, tempFolder, true);
            ZipFile.CreateFromDirectory(tempFolder, dateiBackup);
        } finally {
            if (tempFolder != null && Directory.Exists(tempFolder)) {
                Directory.Delete(tempFolder, true);
            }
        }
    }

    public static bool IstSicherungVonHeuteVorhanden(string dirSicherung) {
        try {
            var path = Path.Combine(dirSicherung, GetDateiname());
            return File.Exists(path);
        } catch {
            return false;
        }
    }

    private static void LoescheAlteDateien(string dirZiel, int maxBackups) {
        // A count of zero or less turns pruning off.
        if (maxBackups <= 0) {
            return;
        }

        const string pattern = @"^eSMV_Sicherung_\d{4}_\d{2}_\d{2}\.zip$";
        // Only names matching the dated pattern are counted, so other zip files stay. A descending
        // sort puts the newest first, and Skip keeps that many. With three to keep and five
        // matching files, the two oldest are deleted.
        var files = Directory.GetFiles(dirZiel, "*.zip", SearchOption.TopDirectoryOnly)
            .Where(x => Regex.IsMatch(Path.GetFileName(x), pattern))
            .OrderByDescending(x => x)
            .Skip(maxBackups)
            .ToList();
        files.AsParallel().ForAll(file => File.Delete(file));
    }

    internal static void KopiereVerzeichnis(string sourceDirName, string destDirName, bool copySubDirs = true) {
        var dir = new DirectoryInfo(sourceDirName);
        if (!dir.Exists) {
            throw new DirectoryNotFoundException($"Das Verzeichnis konnte nicht gefunden werden: {sourceDirName}");
        }
        // Subdirectories are listed before the destination is created, so a destination inside the
        // source is not copied into itself.
        var dirs = dir.GetDirectories();
        Directory.CreateDirectory(destDirName);

        foreach (var file in dir.GetFiles()) {
            var tempPath = Path.Combine(destDirName, file.Name);
            file.CopyTo(tempPath, false);
        }

        if (copySubDirs) {
            foreach (var subdir in dirs) {
                var tempPath = Path.Combine(destDirName, subdir.Name);
                KopiereVerzeichnis(subdir.FullName, tempPath, copySubDirs);
            }
        }
    }

}
