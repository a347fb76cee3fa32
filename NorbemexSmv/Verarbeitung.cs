namespace Norbemex.Smv;

using Norbemex.Smv.dakota;

/// <summary>
/// Instanz für einen Verarbeitungsdurchlauf.
/// </summary>
public class Verarbeitung
{
    /// <summary>
    /// Aktuelle Konfiguration.
    /// </summary>
    protected readonly Config config;

    /// <summary>
    /// Schnittstelle für dakota.
    /// </summary>
    protected readonly IDakotaApi dakota;

    /// <summary>
    /// Alle während der Datenverarbeitung aufgetretenen Fehler.
    /// </summary>
    private readonly Dictionary<int, DakotaErgebnis> fehler;

    /// <summary>
    /// Generiertes Ergebnisprotokoll
    /// </summary>
    public string? ErgebnisXml { get; set; }

    /// <summary>
    /// Generiertes Fehlerprotokoll
    /// </summary>
    public string? FehlerXml { get; set; }

    /// <summary>
    /// Ausgabeverzeichnis mit Timestamp.
    /// </summary>
    protected string dirAusgabeZeitstempel = "";

    /// <summary>
    /// Ausgabeverzeichnis-eXTra mit Timestamp.
    /// </summary>
    protected string dirAusgabeZeitstempelExtra = "";

    /// <summary>
    /// Eingabearchivverzeichnis mit Timestamp.
    /// </summary>
    protected string dirEingangArchivZeitstempel = "";

    /// <summary>
    /// Creates a new instance of <see cref="Verarbeitung"/> with the specified configuration.
    /// </summary>
    /// <param name="config">The configuration.</param>
    /// <param name="dakotaApi">The dakota interface.</param>
    public Verarbeitung(Config config, IDakotaApi dakotaApi)
    {
        this.config = config;
        this.dakota = dakotaApi;
        fehler = [];
    }

    /// <summary>
    /// Führt die Statusanfragen für Smk und Smv aus. Die Rückmeldungen werden im Ausgabeverzeichnis gespeichert.
    /// </summary>
    /// <param name="dirAktuell">Optionales Zielverzeichnis für die letzte Statusanfrage</param>
    public virtual void Statusanfrage(string? dirAktuell = null)
    {
        try
        {
            Initialisieren();

            // Receipts left over from earlier runs are sent first, before the status requests.
            Quittieren();   // vorhandene Quittungen werden ggf. verschickt

            Statusanfrage("StatusanfrageSMV.xml", dirAktuell);
            Statusanfrage("StatusanfrageSMK.xml", dirAktuell);

            AssertFehler();
        }
        finally
        {
            // Cleanup also runs when AssertFehler or any step throws, so temporary folders never
            // carry files into the next run.
            Bereinigen();
        }
    }

    /// <summary>
    /// Setzt das erste Zertifikat und arbeitet das Eingangsverzeichnis ab.
    /// </summary>
    public virtual void Datenverarbeiten(bool initialisieren = true)
    {
        try
        {
            // Pass false only when Initialisieren has already run on this instance. Otherwise the
            // timestamp folders are empty strings and the archive paths become relative to the
            // working directory.
            if (initialisieren)
            {
                Initialisieren();
            }

            EingangsdatenVerarbeiten();

            AssertFehler();
        }
        finally
        {
            Bereinigen();
        }
    }


    /// <summary>
    /// Führt die Initialisierungsroutinen für die Verarbeitung aus.
    /// </summary>
    public virtual void Initialisieren()
    {
        // Each run starts without the errors and protocols of the one before.
        fehler.Clear();
        ErgebnisXml = null;
        FehlerXml = null;

        // Verzeichnisstruktur prüfen / anlegen
        Directory.CreateDirectory(config.DirEingang);
        Directory.CreateDirectory(config.DirEingangArchiv);
        Directory.CreateDirectory(config.DirAusgang);
        Directory.CreateDirectory(config.DirAusgangArchiv);

        // Stammdatenupdate durchführen
        Trace.Info("Führe Stammdatenupdate aus");
        Stammdatenupdate();

        // dakota-Backup sicherstellen
        Backup();

        Trace.Info($"Archiviere Ausgangsverzeichnis '{config.DirAusgang}'");
        // This must run before the new timestamp folder is created below, or this run's own output
        // folder would be moved to the archive.
        AusgangsdatenArchivieren();

        // Ausgabe- und Eingangsarchivverzeichnis je Durchlauf erstellen
        string timestamp = DateTime.Now.ToString(@"dd.MM.yyyy_HHmmss");
        dirAusgabeZeitstempel = Path.Combine(config.DirAusgang, timestamp);
        dirAusgabeZeitstempelExtra = Path.Combine(dirAusgabeZeitstempel, "eXTra");
        dirEingangArchivZeitstempel = Path.Combine(config.DirEingangArchiv, timestamp);
        Directory.CreateDirectory(dirAusgabeZeitstempel);
        Directory.CreateDirectory(dirAusgabeZeitstempelExtra);
        Trace.Info($"Ausgabeverzeichnis: {dirAusgabeZeitstempel}");

        // dakota-Status prüfen
        Trace.Info("Prüfe Dakota-Status");
        // Results of the status check and the certificate step are only recorded and do not stop
        // initialization. Any failure surfaces later through AssertFehler.
        DakotaErgebnis ergebnis = dakota.PrüfeDakotaStatus();
        LogErgebnis(ergebnis);

        // erstes Hochschulzertifikat setzen
        Trace.Info($"Setze Zertifikat '{config.HochschulNummer}'");
        ergebnis = dakota.SetzeZertifikat(config.HochschulNummer);
        LogErgebnis(ergebnis);
    }

    /// <summary>
    /// Führt das Stammdatenupdate aus.
    /// </summary>
    public void Stammdatenupdate()
    {
        DakotaErgebnis ergebnis = dakota.Stammdatenupdate();
        LogErgebnis(ergebnis);
    }

    /// <summary>
    /// Führt eine Datensicherung der dakota-Datenbank aus, wenn keine Sicherung vom aktuellen Monat vorliegt.
    /// </summary>
    public void Backup()
    {
        // Sicherung angelegt?
        if (config.DirBackup == null)
        {
            return;
        }

        // Sicherung ab aktuellem Monat vorhanden?
        if (Directory.Exists(config.DirBackup))
        {
            // Any file in DirBackup whose name contains "_" followed by the current year and month
            // counts as this month's backup. If DirBackup is null, backups are skipped entirely.
            string dakotaStamp = DateTime.Today.ToString("yyyyMM");
            foreach (string file in Directory.EnumerateFiles(config.DirBackup))
            {
                if (Path.GetFileName(file).Contains("_" + dakotaStamp))
                {
                    return;
                }
            }
        }

        // Backup erstellen
        Trace.Info("Erstelle dakota-Sicherung");
        DakotaErgebnis ergebnis = dakota.Backup();
        LogErgebnis(ergebnis);
    }

    protected void AusgangsdatenArchivieren()
    {
        foreach (string directory in Directory.GetDirectories(config.DirAusgang))
        {
            string sub = Path.GetFileName(directory);
            // A subfolder named "Archiv" is left in place, so an archive folder inside DirAusgang
            // is not moved into itself.
            if (sub != "Archiv")
            {
                string destination = Path.Combine(config.DirAusgangArchiv, sub);
                VerschiebeVerzeichnis(directory, destination);
            }
        }
    }

    private void VerschiebeVerzeichnis(string source, string destination)
    {
        if (source == null || destination == null)
        {
            return;
        }

        if (!Directory.Exists(source))
        {
            return;
        }

        // Files that already exist at the destination are not overwritten, and the source folder
        // is then deleted completely. Any source file with a name that already exists at the
        // destination is therefore not kept.
        KopiereVerzeichnis(source, destination);

        Directory.Delete(source, true);
    }

    private void EingangsdatenVerarbeiten()
    {
        // Alle zu verarbeitenden Dateien aus config.DirEingang holen
        string[] files = Directory.GetFiles(config.DirEingang);

        Trace.Info($"{files.Length} Dateien im Eingangsverzeichnis '{config.DirEingang}' gefunden");

        foreach (string source in files)
        {
            string fileName = Path.GetFileName(source);
            string daten = Path.Combine(config.DirDaten, fileName);
            string destination = Path.Combine(dirEingangArchivZeitstempel, fileName);
            // File.Copy does not overwrite, so a file left over in DirDaten makes this throw. The
            // finally block still removes the copy and collects the protocols, so the next file
            // starts with an empty DirDaten.
            try
            {
                // Eingangsdatei nach config.DirDaten kopieren
                File.Copy(source, daten);
                DakotaErgebnis ergebnis = dakota.Datenverarbeiten();
                LogErgebnis(ergebnis);

                // Only the first match of each kind is taken, and an erg.xml wins over an fhl.xml.
                // The stored paths point to the archive folder that ArchiviereExtraDateien moves
                // the files into. They hold the values of the last file processed.
                string? ergXml = Directory.GetFiles(config.DirExtra, "*.erg.xml").FirstOrDefault();
                string? fhlXml = Directory.GetFiles(config.DirExtra, "*.fhl.xml").FirstOrDefault();
                if (ergXml != null)
                {
                    // Bei Erfolg: Datei nach Archiv verschieben, sonst Fehlermeldung
                    Directory.CreateDirectory(dirEingangArchivZeitstempel);
                    File.Move(source, destination, true);
                    ErgebnisXml = Path.Combine(dirAusgabeZeitstempelExtra, Path.GetFileName(ergXml));
                }
                else if (fhlXml != null)
                {
                    FehlerXml = Path.Combine(dirAusgabeZeitstempelExtra, Path.GetFileName(fhlXml));
                    Trace.Warnung($"Datei '{fileName}' konnte nicht versendet werden. Bitte prüfen Sie die Datei '{FehlerXml}'");
                }
                else
                {
                    Trace.Warnung($"Datei '{fileName}' konnte nicht versendet werden. Bitte prüfen Sie das Protokoll");
                }
            }
            catch (Exception ex)
            {
                // An exception here is only logged and never added to fehler, so it does not make
                // AssertFehler throw. The input file stays in DirEingang.
                Trace.Fehler(ex.ToString());
            }
            finally
            {
                // Dakota-Datei in jedem Fall löschen
                if (File.Exists(daten))
                {
                    File.Delete(daten);
                }

                // Protokollausgabe einsammeln
                ArchiviereExtraDateien();
            }
        }
    }

    private void Quittieren()
    {
        // Quittungen einsammeln
        Trace.Info($"Prüfe auf vorhandene Quittungen in '{config.DirExtra}'");
        var quittungen = Directory.GetFiles(config.DirExtra, "*.qit.xml");
        if (quittungen.Length > 0)
        {
            // Quittieren
            MoveFiles(quittungen, config.DirDaten);
            Trace.Info($"Quittiere {quittungen.Length} Dateien");
            DakotaErgebnis ergebnis = dakota.Datenverarbeiten();
            LogErgebnis(ergebnis);

            ArchiviereExtraDateien();
        }
        else
        {
            Trace.Info("Keine Quittungen gefunden");
        }
    }

    private void Statusanfrage(string anfrageXml, string? dirAktuell)
    {
        // Statusanfrage durchführen
        string anfrageIn = Path.Combine(AppContext.BaseDirectory, anfrageXml);
        string anfrageOut = Path.Combine(config.DirDaten, "Statusabfrage.xml");
        // Both requests use the same file name in DirDaten, and each one overwrites the previous
        // request.
        File.Copy(anfrageIn, anfrageOut, true);

        Trace.Info($"Statusanfrage für {anfrageXml}");
        DakotaErgebnis ergebnis = dakota.Datenverarbeiten();
        LogErgebnis(ergebnis);

        // Rückmeldungen sichern
        string[] dirRückmeldungen = Directory.GetDirectories(config.DirRückmeldungen);
        if (dirRückmeldungen.Length > 0)
        {
            foreach (var dir in dirRückmeldungen)
            {
                // Zielverzeichnis anlegen
                string dirName = Path.GetFileName(dir);
                string destination = Path.Combine(dirAusgabeZeitstempel, dirName);
                Directory.CreateDirectory(destination);

                // Anzahl ausgeben
                string[] files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
                // Assumes each reply is an xml plus a pdf, so the reply count is half the file
                // count, rounded down: 6 files give 3, and 7 files also give 3.
                int rückmeldungen = files.Length == 0 ? 0 : files.Length / 2; // xml + pdf
                Trace.Info($"{dirName}: {rückmeldungen} Rückmeldungen");

                // Rückmeldungen verschieben
                MoveFiles(files, destination);
            }

            // Leere Rückmeldeverzeichnisse löschen
            ClearDirectory(config.DirRückmeldungen);

            if (dirAktuell != null)
            {
                // The whole timestamp folder is copied after each request. Files already in
                // dirAktuell are kept, so only new replies are added.
                KopiereVerzeichnis(dirAusgabeZeitstempel, dirAktuell);
            }
        }
        else
        {
            Trace.Info("Keine Rückmeldungen vorhanden");
        }

        // Protokollausgaben einsammeln
        ArchiviereExtraDateien();

        // Ergebnisdatei beim Institut / anderen DQ-Stellen quittieren
        Quittieren();
    }

    private void MoveFiles(IEnumerable<string> files, string dirDestination)
    {
        foreach (var file in files)
        {
            string fileName = Path.GetFileName(file);
            string dest = Path.Combine(dirDestination, fileName);
            Trace.Info($"Kopiere '{file}' nach '{dest}'");
            File.Move(file, dest, true);
        }
    }

    internal static void KopiereVerzeichnis(string sourceDirName, string destDirName)
    {
        DirectoryInfo dir = new DirectoryInfo(sourceDirName);
        if (!dir.Exists)
            throw new DirectoryNotFoundException("Das Verzeichnis konnte nicht gefunden werden: " + sourceDirName);

        // The subfolders are listed before the destination is created. If the destination lies
        // inside the source, it is not copied into itself.
        DirectoryInfo[] dirs = dir.GetDirectories();
        Directory.CreateDirectory(destDirName);

        foreach (FileInfo file in dir.GetFiles())
        {
            string targetFilePath = Path.Combine(destDirName, file.Name);
            if (!File.Exists(targetFilePath))
            {
                file.CopyTo(targetFilePath, true);
            }
        }

        foreach (DirectoryInfo subDir in dirs)
        {
            string newDestinationDir = Path.Combine(destDirName, subDir.Name);
            KopiereVerzeichnis(subDir.FullName, newDestinationDir);
        }
    }

    /// <summary>
    /// Archiviert alle extra-Dateien aus dem Ausgabeverzeichnis in den aktuellen Ausgang.
    /// </summary>
    protected void ArchiviereExtraDateien()
    {
        // \qit.xml Dateien werden NICHT archiviert
        IEnumerable<string> files = from x in Directory.GetFiles(config.DirExtra)
                                    where !x.EndsWith(".qit.xml")
                                    select x;

        // The query is deferred, so Count and MoveFiles each list the folder again. Receipts
        // (.qit.xml) are excluded so that Quittieren can still find them.
        Trace.Info($"Archiviere eXTra-Dateien ({files.Count()})");
        MoveFiles(files, dirAusgabeZeitstempelExtra);
    }

    /// <summary>
    /// Protokolliert das Ergebnis.
    /// </summary>
    private void LogErgebnis(DakotaErgebnis ergebnis)
    {
        // Erfolg?
        if (ergebnis.ExitCode == 0)
        {
            // Exit code 0 counts as success and is not recorded.
            return;
        }

        // Neue Protokolleinträge merken
        fehler.TryAdd(ergebnis.ExitCode, ergebnis);

        // Warnings are recorded in fehler just like errors, so any non-zero exit code makes
        // AssertFehler throw. Only the first result for each exit code is kept.
        if (ergebnis.IstFehler)
        {
            Trace.Fehler(ergebnis.ToString());
        }
        else
        {
            Trace.Warnung(ergebnis.ToString());
        }
    }

    /// <summary>
    /// Entfernt alle temporären Dateien.
    /// </summary>
    private void Bereinigen()
    {
        // Receipts stay for the next run's Quittieren.
        ClearDirectory(config.DirExtra, ".qit.xml");
        ClearDirectory(config.DirDaten);
        ClearDirectory(config.DirVersand);
        ClearDirectory(config.DirEingangVerschlüsselt);
        ClearDirectory(config.DirRückmeldungen);
    }

    /// <summary>
    /// Prüft, ob Fehler aufgetreten sind, und wirft bei Fehlern eine Exception.
    /// </summary>
    private void AssertFehler()
    {
        if (fehler.Count > 0)
        {
            throw new DakotaException(fehler.Select(x => x.Value).ToArray());
        }
    }

    /// <summary>
    /// Löscht alle Dateien aus den Unterverzeichnissen.
    /// </summary>
    private void ClearDirectory(string directory, string? ausser = null)
    {
        // A missing folder is ignored. The folder itself is kept, and only its contents are
        // removed, except files that end with ausser.
        if (!Directory.Exists(directory))
        {
            return;
        }

        foreach (string file in Directory.GetFiles(directory).Where(x => ausser == null || !x.EndsWith(ausser)))
        {
            File.Delete(file);
        }

        foreach (var dir in Directory.GetDirectories(directory))
        {
            Directory.Delete(dir, true);
        }
    }
}
