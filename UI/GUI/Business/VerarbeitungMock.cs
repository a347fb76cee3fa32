/*
 * Stands in for Verarbeitung with a file-based simulation. A send copies a prepared response XML
 * from the Testdaten folder, and a status query drops prepared answer files into the output and
 * current directories. The static ViewModelTest.AuswahlVersandbestaetigung and
 * ViewModelTest.DebugButton values choose which answer is produced. Initialisieren must run before
 * Datenverarbeiten, because it sets the timestamped output and archive paths that Datenverarbeiten
 * writes to. Each accepted send queues a response id and receiver number in ResponseIds, and
 * CopyErgebnis consumes one pair per result file, so results appear only after matching sends.
 */
using Norbemex.Smv;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using UI.ViewModels;

namespace GUI.Business
{
    internal class VerarbeitungMock : Verarbeitung
    {
        /// <summary>
        /// FIFO of pairs of response id and the number taken from Empfaengernummer. Filled by case
        /// 0 of Datenverarbeiten, drained by CopyErgebnis and emptied by Reset.
        /// </summary>
        public Queue<Tuple<string, string>> ResponseIds = [];

        public VerarbeitungMock(Config config, Norbemex.Smv.dakota.IDakotaApi dakotaApi) : base(config, dakotaApi)
        {

        }

        public void Reset()
        {
            ResponseIds.Clear();
        }


        /// <summary>
        /// Creates the four working directories and archives earlier output. It then builds one
        /// timestamp shared by the output and input-archive folders. The format has one-second
        /// resolution, so two calls within the same second reuse the same folders.
        /// </summary>
        public override void Initialisieren()
        {
            Directory.CreateDirectory(config.DirEingang);
            Directory.CreateDirectory(config.DirEingangArchiv);
            Directory.CreateDirectory(config.DirAusgang);
            Directory.CreateDirectory(config.DirAusgangArchiv);

            Trace.Info("Führe Stammdatenupdate aus");

            Trace.Info("Archiviere Ausgangsverzeichnis '" + config.DirAusgang + "'");
            base.AusgangsdatenArchivieren();

            // Zeitstempel für Verzeichnisse bestimmen
            string zeit = DateTime.Now.ToString("dd.MM.yyyy_HHmmss");

            // Verzeichnisse für Ausgabe
            dirAusgabeZeitstempel = Path.Combine(config.DirAusgang, zeit);
            dirAusgabeZeitstempelExtra = Path.Combine(dirAusgabeZeitstempel, "eXTra");

            // Verzeichnis für Archiv für Eingabe
            dirEingangArchivZeitstempel = Path.Combine(config.DirEingangArchiv, zeit);

            // Verzeichnisse physikalisch anlegen
            Directory.CreateDirectory(dirAusgabeZeitstempel);
            Directory.CreateDirectory(dirAusgabeZeitstempelExtra);
            Trace.Info("Ausgabeverzeichnis: " + dirAusgabeZeitstempel);
        }

        public override void Datenverarbeiten(bool initialisieren = true)
        {

            // Handles only the first file found; First throws InvalidOperationException when the
            // input directory is empty.
            string file = Directory.GetFiles(config.DirEingang).First();
            string filename = Path.GetFileName(file);

            Trace.Info("1 Datei im Eingangsverzeichnis '" + config.DirEingang + "' gefunden");

            Directory.CreateDirectory(dirAusgabeZeitstempelExtra);

            // Captures the digits and H between the Empfaengernummer tags. Without a match the
            // group value is an empty string, which is then queued unchanged.
            string absendernummer = Regex.Match(File.ReadAllText(file), ("<ns1:Empfaengernummer>([H0-9]+)<\\/ns1:Empfaengernummer>")).Groups[1].Value;
            // The first 20 characters of the hyphenated GUID text: 8 hex digits, a hyphen, 4, a
            // hyphen, 4, a hyphen and 1 more.
            string responseId = Guid.NewGuid().ToString()[..20];
            string responseCopyPath;
            // 0 simulates an accepted send and 1 a rejected one. Any other value returns before
            // any response file is written.
            switch (ViewModelTest.AuswahlVersandbestaetigung)
            {
                case 0:
                    FileInfo response = new("Testdaten\\TSMV0001.erg.xml");
                    string responseCopy = filename + ".erg.xml";
                    responseCopyPath = Path.Combine(dirAusgabeZeitstempelExtra, responseCopy);
                    File.Copy(response.FullName, responseCopyPath, true);
                    // Both result paths are cleared first, so only the one matching this outcome
                    // is set afterwards.
                    base.ErgebnisXml = null;
                    base.FehlerXml = null;
                    base.ErgebnisXml = responseCopyPath;

                    string fileArchiv = Path.Combine(dirEingangArchivZeitstempel, filename);
                    Directory.CreateDirectory(dirEingangArchivZeitstempel);
                    // Only an accepted send moves the input file into the timestamped archive; in
                    // case 1 it stays in the input directory.
                    File.Move(file, fileArchiv);
                    ResponseIds.Enqueue(new Tuple<string, string>(responseId, absendernummer));

                    break;

                case 1:

                    FileInfo response1 = new("Testdaten\\TSMV0001.fhl.xml");
                    string responseCopy1 = filename + ".fhl.xml";
                    responseCopyPath = Path.Combine(dirAusgabeZeitstempelExtra, responseCopy1);
                    File.Copy(response1.FullName, responseCopyPath, true);
                    base.ErgebnisXml = null;
                    base.FehlerXml = null;
                    base.FehlerXml = responseCopyPath;

                    Trace.Warnung($"Datei '{file}' konnte nicht versendet werden. Bitte prüfen Sie die Datei '{base.FehlerXml}'");
                    break;

                default:
                    return;
            }

            // Fills the empty PackageFile and PackageResponseID placeholders of the copied
            // template with the input file name and the generated id.
            string responseText = File.ReadAllText(responseCopyPath);
            responseText = responseText.Replace("<PackageFile></PackageFile>", "<PackageFile>" + filename + "</PackageFile>")
                .Replace("<PackageResponseID></PackageResponseID>", "<PackageResponseID>" + responseId + "</PackageResponseID>");
            File.WriteAllText(responseCopyPath, responseText);
        }

        /// <summary>
        /// Archives earlier output, then copies the answer set chosen by DebugButton; values not
        /// listed copy nothing. The three Ergebnis values go through CopyErgebnis and therefore
        /// need queued ids.
        /// </summary>
        public override void Statusanfrage(string dirAktuell)
        {
            base.AusgangsdatenArchivieren();
            switch (ViewModelTest.DebugButton)
            {
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.VersicherungLiegtVorOhneKvnr:
                    CopyFiles("Testdaten\\VersicherungLiegtVorOhneKvNr", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.VersicherungLiegtVor:
                    CopyFiles("Testdaten\\VersicherungLiegtVor", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.VersicherungLiegtVorStorno:
                    CopyFiles("Testdaten\\VersicherungLiegtVorStorno", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.VersicherungLiegtNichtVor:
                    CopyFiles("Testdaten\\VersicherungLiegtNichtVor", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.VersicherungLiegtNichtVorStorno:
                    CopyFiles("Testdaten\\VersicherungLiegtNichtVorStorno", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.Krankenkassenwechsel:
                    CopyFiles("Testdaten\\Krankenkassenwechsel", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.KrankenkassenwechselStorno:
                    CopyFiles("Testdaten\\KrankenkassenwechselStorno", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.Zahlungsverzug:
                    CopyFiles("Testdaten\\Zahlungsverzug", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.ZahlungsverzugStorno:
                    CopyFiles("Testdaten\\ZahlungsverzugStorno", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.Begleichung:
                    CopyFiles("Testdaten\\Begleichung", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.BegleichungStorno:
                    CopyFiles("Testdaten\\BegleichungStorno", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.ErgebnisWeiterleitung:
                    CopyErgebnis("Testdaten\\VerarbeitungsergebnisOk", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.ErgebnisParserfehler:
                    CopyErgebnis("Testdaten\\VerarbeitungsergebnisParserfehler", dirAktuell);
                    break;
                case Norbemex.Smv.Crosscutting.Models.eDebugButton.ErgebnisFehler:
                    CopyErgebnis("Testdaten\\VerarbeitungsergebnisFehler", dirAktuell);
                    break;
            }


        }

        /// <summary>
        /// Builds a new timestamp/AOK folder under Dakota.DirAusgang and copies the source files
        /// into it. It sets each Datum_Erstellung element to the current time in
        /// Constant.DATUM_ZEIT format, then copies the whole timestamp folder into dirAktuell.
        /// </summary>
        public void CopyFiles(string dirSource, string dirAktuell)
        {
            string zeit = DateTime.Now.ToString("dd.MM.yyyy_HHmmss");
            string dirAusgabeZeitstempel = Path.Combine(UI.Settings.Dakota.DirAusgang, zeit, "AOK");

            // Runs before the new folder is created, so every other subfolder not ending in Archiv
            // is deleted recursively and in parallel, while the new one survives.
            Directory.GetDirectories(UI.Settings.Dakota.DirAusgang).Where(x => !x.EndsWith("Archiv")).AsParallel().ForAll(x => Directory.Delete(x, true));
            Directory.CreateDirectory(dirAusgabeZeitstempel);

            foreach (var file in Directory.GetFiles(dirSource))
            {
                string filename = Path.GetFileName(file);
                string newFile = Path.Combine(dirAusgabeZeitstempel, filename);

                File.Copy(file, newFile);

                string text = File.ReadAllText(newFile);
                // Keeps whatever attributes (.*) captured and replaces only the element text. The
                // match stays within one line because . does not match newlines.
                text = Regex.Replace(text, @"<Datum_Erstellung(.*)>.+<\/Datum_Erstellung>", "<Datum_Erstellung$1>" + DateTime.Now.ToString(Constant.DATUM_ZEIT) + "</Datum_Erstellung>");

                File.WriteAllText(newFile, text);
            }

            UI.Services.Funktionen.KopiereVerzeichnis(Path.Combine(UI.Settings.Dakota.DirAusgang, zeit), dirAktuell);
        }

        public void CopyErgebnis(string dirSource, string dirAktuell)
        {
            // With no queued responses, no result files are produced at all.
            if (ResponseIds.Count == 0)
            {
                return;
            }

            string zeit = DateTime.Now.ToString("dd.MM.yyyy_HHmmss");
            string dirAusgabeZeitstempel = Path.Combine(UI.Settings.Dakota.DirAusgang, zeit, "AOK");

            Directory.GetDirectories(UI.Settings.Dakota.DirAusgang).Where(x => !x.EndsWith("Archiv")).AsParallel().ForAll(x => Directory.Delete(x, true));
            Directory.CreateDirectory(dirAusgabeZeitstempel);

            foreach (var file in Directory.GetFiles(dirSource))
            {
                string filename = Path.GetFileName(file);
                // Templates named with TSMV take the configured Verfahren value in its place, so
                // TSMV0001 becomes that value followed by 0001.
                filename = filename.Replace("TSMV", UI.Settings.ProgrammSettings.Verfahren);
                string newFile = Path.Combine(dirAusgabeZeitstempel, filename);

                File.Copy(file, newFile);


                // Each file consumes the oldest queued pair; Queue.Dequeue throws
                // InvalidOperationException when there are more files than pairs.
                Tuple<string, string> antwort = ResponseIds.Dequeue();

                string text = File.ReadAllText(newFile);
                // Inserts the queued id and number into the empty Response_ID and Absendernummer
                // placeholders.
                text = text.Replace("<Response_ID></Response_ID>", "<Response_ID>" + antwort.Item1 + "</Response_ID>")
                    .Replace("<Absendernummer></Absendernummer>", "<Absendernummer>" + antwort.Item2 + "</Absendernummer>");

                File.WriteAllText(newFile, text);
            }

            UI.Services.Funktionen.KopiereVerzeichnis(Path.Combine(UI.Settings.Dakota.DirAusgang, zeit), dirAktuell);
        }
    }
}
