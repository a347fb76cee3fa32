/*
 * Sends a set of messages to their receiving offices. It first replaces outdated insurer numbers
 * with their current successors, then maps each office to the insurers routed to it. For each
 * office it writes the matching messages, oldest first, into files of at most
 * Konstanten.MAX_MELDUNGEN records. Each file is parsed back and passed to the shared Verarbeitung
 * instance, and the sending record, message statuses and student dates are saved only after a
 * matching confirmation. Log lines and progress go to the BackgroundWorker kept in _worker, so Log
 * reports only after SendeMeldungen has set it.
 */
using Norbemex.Smv;
using Norbemex.Smv.Crosscutting.Models;
using Norbemex.Smv.dakota;
using Norbemex.Smv.Verfahren;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using UI.EF;
using UI.Models;
using UI.Services;

namespace UI.Business
{
    internal static class Versand
    {
        /// <summary>
        /// This instance is obtained once in the static constructor, so every file and every call
        /// use the same one, and its ErgebnisXml and FehlerXml are read after each send.
        /// </summary>
        private static readonly Verarbeitung verarbeitung;

        static Versand()
        {
            verarbeitung = SingletonVerarbeitung.Get();
        }

        internal static void SendeMeldungen(IEnumerable<MeldungHochschule> meldungen, BackgroundWorker worker)
        {
            try
            {
                Trace.Info("--- Senden gestartet");
                // The worker is stored so Log can report through it. A null worker only suppresses
                // progress reports.
                _worker = worker;
                bool istFehler = false;
                // The time is taken once, so every file of this run carries the same creation
                // time.
                DateTime datumErzeugung = DateTime.Now;
                string verfahren = Settings.ProgrammSettings.Verfahren;
                string verfahrensversion = Settings.ProgrammSettings.VersionVerfahren;

                Log("Prüfe dakota Status");
                // Initialisation runs before any database work or file writing, so if it throws,
                // nothing has been changed yet.
                verarbeitung.Initialisieren();

                // This must run before GetRoutings, because routing is looked up by the insurer
                // number each message carries after its successor chain has been followed.
                UpdateBetriebsnummern(meldungen);

                // Messages whose insurer has no currently valid routing are in no set, so the loop
                // below never sends them.
                Dictionary<string, HashSet<string>> routings = GetRoutings(meldungen);

                Log($"{meldungen.Count()} Meldungen werden an {routings.Count} Annahmestellen gesendet");
                worker?.ReportProgress(routings.Count, new Fortschritt(true, true));

                int annahmestelle = 0;

                // Cancellation is checked only between offices. An office already started finishes
                // its files, and cancelling returns without raising the collective error.
                foreach (var routing in routings)
                {
                    if (worker?.CancellationPending == true)
                    {
                        Log("Manuell abgebrochen");
                        return;
                    }
                    worker?.ReportProgress(++annahmestelle, new Fortschritt(true, false));

                    // Each office gets its own context. The changes for a failed file are never
                    // stored, because SaveChanges is reached only after a confirmed send and the
                    // context is then disposed.
                    using var context = new eSMVContext();
                    string dav = routing.Key;
                    var list = meldungen.Where(x => routing.Value.Contains(x.Krankenkasse)).OrderBy(x => x.Zeitpunkt);
                    int anzahl = list.Count();
                    // For example, 2,500 messages with a limit of 1,000 give Ceiling(2.5) = 3
                    // files, and no messages give 0.
                    int anzahlSendungen = (int)Math.Ceiling(anzahl / (double)Konstanten.MAX_MELDUNGEN);   // max. zulässige Datensätze
                    Log($"Sende {anzahl} Meldungen in {anzahlSendungen} Dateien an Annahmestelle {dav}");
                    worker?.ReportProgress(anzahlSendungen, new Fortschritt(false, true));

                    int index = 0;

                    Funktionen.BereinigeVerzeichnis(Settings.Dakota.DirEingang, false);

                    // This loop runs as many times as anzahlSendungen: for 2,500 messages and a
                    // limit of 1,000, i takes 0, 1 and 2, and the last batch holds 500.
                    for (int i = 0; i * Konstanten.MAX_MELDUNGEN < anzahl; i++)
                    {
                        var meldungenProSendung = list.Skip(i * Konstanten.MAX_MELDUNGEN).Take(Konstanten.MAX_MELDUNGEN);

                        // A new transfer number is taken for each file and appended to the
                        // procedure and version to form the file name, which the confirmation is
                        // later checked against.
                        string transfernummer = context.NextTransfernummer(verfahren);

                        // Dateifolgenummer, z.B. letzte Dateifolgenummer+1 aus Datenbank
                        // (beginnend bei 01,02,03,.....,09,10,11.....,98,99)
                        int dateiNr = context.NextDateifolgenummer(verfahren, dav);

                        string dateiname = verfahren + verfahrensversion + transfernummer;
                        string dateipfad = Path.Combine(Settings.Dakota.DirEingang, dateiname);

                        // All files share the creation time, and this sending's Id is copied into
                        // each of its messages below.
                        var sendung = new SendungHochschule(dav, verfahren, verfahrensversion, transfernummer, dateiNr, datumErzeugung, Settings.ProgrammSettings.Hochschulnummer);
                        sendung.MeldungenAsEnumerable = meldungenProSendung;
                        Trace.Info($"Erzeuge Datei {dateipfad} (DAV={dav}, Dateifolgenummer={dateiNr}");
                        Log("Datei " + dateiname);
                        worker?.ReportProgress(++index, new Fortschritt(false, false));

                        // The file is written before the messages are changed, so it reflects them
                        // as they were passed in.
                        SmvWriter.Write(dateipfad, sendung);

                        // Meldungen aktualisieren
                        foreach (var meldung in meldungenProSendung)
                        {
                            string savedKrankenkasse = meldung.Krankenkasse;   // wird zum Reimport gebraucht

                            // Attaching lets this context track the changes made below, so the
                            // following SaveChanges can store them.
                            context.MeldungenHochschule.Attach(meldung);
                            UpdateStudent(meldung, context);

                            // A cancelling message marks the message it cancels as cancelled and
                            // clears that message's insurer-side processing date, if there is one.
                            // A missing target is only traced.
                            if (meldung.IstStorno)
                            {
                                if (meldung.StornierteMeldung != null)
                                {
                                    meldung.StornierteMeldung.Status = eStatus.Storniert;
                                    meldung.StornierteMeldung.IstStorniert = true;
                                    if (meldung.StornierteMeldung.MeldungKrankenkasse != null)
                                    {
                                        meldung.StornierteMeldung.MeldungKrankenkasse.DatumBearbeitung = null;
                                    }
                                }
                                else
                                {
                                    Trace.Warnung("Die zu stornierende Meldung der Stornomeldung '" + meldung.DatensatzId + "' wurde nicht gefunden.");
                                }
                            }
                            meldung.Krankenkasse = savedKrankenkasse;
                            meldung.SendungId = sendung.Id;
                            meldung.Status = eStatus.Versendet;
                        }

                        // IsValid returns the parser errors for the file. Any error ends this
                        // office's loop without sending the file or saving its batch, and the
                        // remaining offices still run.
                        var erg = SmvReader.IsValid(dateipfad);  //interne Fehlerprüfung der neu geschriebenen dat-Datei
                        if (erg.Count > 0)
                        {
                            istFehler = true;
                            Log($"Abbruch für Annahmestelle '{dav}': Parserfehler für Datei '{dateiname}'{Environment.NewLine}{string.Join(Environment.NewLine, erg)}", istFehler: true);
                            break;
                        }
                        else
                        {
                            // The sending is added before the send but is stored only by the
                            // SaveChanges that follows a confirmed send.
                            context.SendungenHochschule.Add(sendung);

                            Trace.Info("Sende Datei " + dateipfad);
                            // DakotaException is caught inside, so the outcome is read from
                            // ErgebnisXml and FehlerXml. A confirmation for this file stores its
                            // ResponseId, while a confirmation for another file, an error file, or
                            // neither ends this office with an error.
                            TryDatenVerarbeiten();
                            if (verarbeitung.ErgebnisXml != null)
                            {
                                ErgebnisXml ergebnisXml = SmvReader.ReadErgebnisXml(verarbeitung.ErgebnisXml);
                                if (ergebnisXml.Filename.Equals(dateiname))
                                {
                                    sendung.ResponseId = ergebnisXml.ResponseId;
                                }
                                else
                                {
                                    Log($"Abbruch für Annahmestelle '{dav}': Versandbestätigung (erg.xml) für Datei '{dateiname}' konnte nicht gefunden werden.", istFehler: true);
                                    istFehler = true;
                                    break;
                                }
                            }
                            else if (verarbeitung.FehlerXml != null)
                            {
                                istFehler = true;
                                FehlerXml fehlerXml = SmvReader.ReadFehlerXml(verarbeitung.FehlerXml);
                                Log($"Abbruch für Annahmestelle '{dav}': Datei '{dateiname}' konnte nicht versendet werden: {fehlerXml.TransportResponseInfo} (Code {fehlerXml.TransportResponseCode})", istFehler: true);
                                break;
                            }
                            else
                            {
                                istFehler = true;
                                Log($"Abbruch für Annahmestelle '{dav}': Datei '{dateiname}' konnte nicht versendet werden. Bitte prüfen Sie das dakota-Protokoll", istFehler: true);
                                break;
                            }
                            // This saves only this file's sending, messages, students and
                            // cancelled messages. Earlier files of the same office stay saved even
                            // if a later one fails.
                            context.SaveChanges();
                        }
                    }
                }

                // The error is raised once, after all offices, so one failing office does not stop
                // the others. The finally block still traces the end.
                if (istFehler)
                {
                    throw new Exception("Mindestens ein Fehler");
                }
            }
            finally
            {
                Trace.Info("--- Senden beendet");
            }
        }

        /// <summary>
        /// Errors reported by dakota are logged one by one, each as an error or as info according
        /// to its own flag, and are not passed on.
        /// </summary>
        private static void TryDatenVerarbeiten()
        {
            try
            {
                verarbeitung.Datenverarbeiten(false);
            }
            catch (DakotaException ex)
            {
                foreach (var e in ex.Fehler)
                {
                    Log($"{e}", istFehler: e.IstFehler);
                }
            }
        }

        private static BackgroundWorker? _worker;

        /// <summary>
        /// Info lines are reported with progress 0 and errors with -1, so the worker's listener can
        /// tell them apart. Both are also traced.
        /// </summary>
        private static void Log(string txt, bool istFehler = false)
        {
            if (!istFehler)
            {
                Trace.Info(txt);
                _worker?.ReportProgress(0, txt);
            }
            else
            {
                Trace.Fehler(txt);
                _worker?.ReportProgress(-1, txt);
            }
        }

        [ExcludeFromCodeCoverage]
        internal static void UpdateStudent(MeldungHochschule meldung, eSMVContext context)
        {
            // The context's tracked students are searched first, so a student already changed by
            // an earlier message of this file is reused with its pending changes; otherwise the
            // database is queried. If no student is found, the message is skipped.
            var predicate = LinqKit.PredicateBuilder.New<Student>(x => x.Id == meldung.StudentId);
            Student? student = context.Students.Local.FirstOrDefault(predicate) ?? context.Students.FirstOrDefault(predicate);
            if (student == null)
            {
                return;
            }

            // For the start or end of studies, the matching semester and day dates are set, or
            // cleared if the message is a cancellation. The student's status becomes Versendet
            // whatever the reason.
            if (meldung.Meldegrund == eMeldegrund.BeginnStudium)
            {
                student.DatumBeginnSemester = meldung.IstStorno ? null : meldung.DatumSemester;
                student.DatumEinschreibung = meldung.IstStorno ? null : meldung.DatumTag;
            }
            else if (meldung.Meldegrund == eMeldegrund.EndeStudium)
            {
                student.DatumEndeSemester = meldung.IstStorno ? null : meldung.DatumSemester;
                student.DatumExmatrikulation = meldung.IstStorno ? null : meldung.DatumTag;
            }
            student.Status = eStatus.Versendet;
        }

        private static void ErsetzeInDatei(string datei, string alt, string neu)
        {
            string text = File.ReadAllText(datei);
            // Replace the target string.
            text = text.Replace(alt, neu);
            // Write the file.
            File.WriteAllText(datei, text);
        }

        /// <summary>
        /// Builds a map from each office to the set of insurer numbers routed to it. Entries
        /// already valid today are read newest first, so the first one seen for an insurer is its
        /// current one. For example, if insurer K has an older entry for office X and a newer one
        /// for office Y, K appears only in Y's set.
        /// </summary>
        internal static Dictionary<string, HashSet<string>> GetRoutings(IEnumerable<MeldungHochschule> meldungen)
        {
            using var context = new eSMVContext();

            var krankenkassen = meldungen.Select(x => x.Krankenkasse).ToHashSet();

            var query = context.RoutingKasseDavs
                .Where(x => krankenkassen.Contains(x.Kasse) && DateTime.Today >= x.GueltigAb)
                .OrderByDescending(x => x.GueltigAb);

            List<UI.EF.RoutingKasseDav> result = [];
            HashSet<string> kassen = [];

            // fuer jede Krankenkasse soll nur der aktuell gültige eintrag uebernommen werden.
            // Da die Krankenkasse hier zeige Wert ist erfolgt Umweg ueber Hashset und LINQ
            foreach (var item in query)
            {
                if (!kassen.Contains(item.Kasse))
                {
                    kassen.Add(item.Kasse);
                    result.Add(item);
                }
            }

            return result.GroupBy(x => x.Dav, x => x).ToDictionary(x => x.Key, x => x.Select(e => e.Kasse).ToHashSet());
        }

        /// <summary>
        /// Follows each insurer's chain of successor numbers to the last link valid today and
        /// changes only the message objects in memory. For example, A→B→C with all links valid
        /// gives C. The first lookup ignores validity dates. If a successor is not yet valid or is
        /// missing, kasse becomes null and the message keeps its original number.
        /// </summary>
        internal static void UpdateBetriebsnummern(IEnumerable<MeldungHochschule> meldungen)
        {
            using var context = new eSMVContext();
            foreach (var meldung in meldungen)
            {
                var kasse = context.Krankenkassen.FirstOrDefault(x => x.Betriebsnummer.Equals(meldung.Krankenkasse));
                while (kasse?.NachfolgeBetriebsnummer != null)
                {
                    kasse = context.Krankenkassen.FirstOrDefault(x => x.Betriebsnummer.Equals(kasse.NachfolgeBetriebsnummer)
                                && (x.GueltigAb == null || DateTime.Today >= x.GueltigAb.Value.Date));
                }
                if (kasse != null)
                {
                    meldung.Krankenkasse = kasse.Betriebsnummer;
                }
            }
        }
    }
}
