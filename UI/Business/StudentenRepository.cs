/*
 * Keeps students and their university and health-insurance reports in the database, with each
 * public or internal method opening its own short-lived eSMVContext and saving once at the end.
 * ErstelleMeldung checks a batch of students, asks the user through message boxes, then writes one
 * report per student, adding a cancellation first when that student is already in the target
 * state. The deletion, cancellation and copy methods set each student's Status to Erstellt, or
 * recompute it through GetLetzterStatus. The FindStudent overloads look a student up by Kvnr and
 * fall back to name and birth date. The GetFilter methods turn a Filter into LinqKit predicates
 * and set its IstGefiltert flag as a side effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Norbemex.Smv;
using Norbemex.Smv.Crosscutting.Models;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using UI.EF;
using UI.Models;

namespace UI.Business
{
    // Inside UI, EF names the namespace UI.EF; EF.Functions is EF Core's.
    using EF = Microsoft.EntityFrameworkCore.EF;

    public class StudentenRepository
    {
        /// <summary>
        /// Returns false when a check fails or the user declines, and true after the reports are
        /// saved. With stornoErstellen false, no cancellation is looked for.
        /// </summary>
        public static bool ErstelleMeldung(MeldeAuswahl meldeAuswahl, IEnumerable<Student> studenten, bool stornoErstellen = true)
        {
            // One timestamp shared by every report of this batch and by each health-insurance
            // report marked as processed here.
            DateTime zeitpunkt = DateTime.Now;
            bool stornoAbfrageAngezeigt = false;
            DateTime zeitpunktStorno = zeitpunkt.AddSeconds(-1);//wegen sortierreihenfolge in Meldungsliste
            // BeginnStudium selects the immatriculation caption, and every other reason selects
            // the exmatriculation one.
            string caption = (meldeAuswahl.Grund == eMeldegrund.BeginnStudium ? "Studenten immatrikulieren" : "Studenten exmatrikulieren");

            //Vorbedingungen prüfen
            Student? betroffenerStudent = studenten.FirstOrDefault(x => x.Status == eStatus.Erstellt);
            // A single student with an unsent report blocks the whole batch.
            if (betroffenerStudent != null)
            {
                MessageBox.Show($"Mindestens ein Student ({betroffenerStudent.VorUndNachname}) hat eine Meldung, die noch nicht versendet wurde.{Environment.NewLine}{Environment.NewLine}Löschen oder senden Sie die Meldung zuerst, um eine weitere Meldung zu erstellen.", caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            betroffenerStudent = studenten.FirstOrDefault(x => x.DatumEinschreibung == null);
            // This check only asks the user, and only for EndeStudium; for BeginnStudium a missing
            // enrolment date is never questioned.
            if (meldeAuswahl.Grund == eMeldegrund.EndeStudium && betroffenerStudent != null)
            {
                if (MessageBox.Show($"Mindestens ein Student ({betroffenerStudent.VorUndNachname}) ist nicht immatrikuliert.{Environment.NewLine}Möchten Sie wirklich alle ausgewählten Studenten exmatrikulieren?", caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return false;
                }
            }

            betroffenerStudent = studenten.FirstOrDefault(x => x.DatumEinschreibung == null || x.DatumBeginnSemester == null);
            // Taking over the dates needs both DatumEinschreibung and DatumBeginnSemester on every
            // selected student, so one gap rejects the batch.
            if (meldeAuswahl.IstUebernehmenAusgewaehlt && betroffenerStudent != null)
            {
                MessageBox.Show($"Mindestens ein Student ({betroffenerStudent.VorUndNachname}) ist nicht immatrikuliert.{Environment.NewLine}Das Immatrikulationsdatum kann nicht übernommen werden.", caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            //Meldungen erstellen
            Trace.Info($"{caption} ({studenten.Count()})");
            // One context and one SaveChanges for the whole batch, so either all reports are
            // written or, when the method returns early, none of them.
            using (var context = new eSMVContext())
            {
                foreach (Student student in studenten)
                {
                    // Attach comes before the status change so that the change is tracked and
                    // saved.
                    context.Students.Attach(student);
                    student.Status = eStatus.Erstellt;

                    MeldungHochschule neueMeldung = new(zeitpunkt, meldeAuswahl, student);
                    neueMeldung.Hochschulnummer = Settings.ProgrammSettings.Hochschulnummer;

                    // Reloads the student's last health-insurance report by LetzteMeldungId so its
                    // processing date can be checked.
                    student.LetzteMeldung = context.MeldungenKrankenkassen.Find(student.LetzteMeldungId);
                    // The new report is linked to that health-insurance report only if there is
                    // none or it is still unprocessed. Linking it also marks it processed with
                    // this batch's timestamp. A report that is already processed is left unchanged
                    // and is not linked.
                    if (student.LetzteMeldung == null || student.LetzteMeldung.DatumBearbeitung == null)
                    {
                        neueMeldung.MeldungKrankenkasseId = student.LetzteMeldungId;

                        if (student.LetzteMeldung != null)
                        {
                            context.MeldungenKrankenkassen.Attach(student.LetzteMeldung);
                            student.LetzteMeldung.DatumBearbeitung = zeitpunkt;
                        }
                    }

                    //falls die Meldung exmat/immat ändert, zusätzlich Stornomeldung erstellen
                    if (stornoErstellen)
                    {
                        MeldungHochschule? meldungStorno = ErstelleStornoMeldung(meldeAuswahl.Grund, student);

                        if (meldungStorno != null)
                        {
                            // The user is asked only once per call, at the first student that
                            // needs a cancellation. Declining returns before SaveChanges, so the
                            // reports added so far for earlier students are dropped too.
                            if (!stornoAbfrageAngezeigt)
                            {
                                if (MessageBox.Show(
                                    "Für Studenten, die bereits immatrikuliert/exmatrikuliert sind, wird zusätzlich eine Stornomeldung erstellt." + Environment.NewLine + Environment.NewLine + "Fortfahren?",
                                    caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                                {
                                    return false;
                                }

                                stornoAbfrageAngezeigt = true;
                            }

                            neueMeldung.IstKorrektur = true;
                            // StornoDatensatzId holds the DatensatzId of the cancelled report, so
                            // the new report points at the same record as its cancellation.
                            neueMeldung.KorrekturDatensatzId = meldungStorno.StornoDatensatzId;
                            // Example: with the batch at 10:00:05 the cancellation gets 10:00:04,
                            // so it orders just before its replacement.
                            meldungStorno.Zeitpunkt = zeitpunktStorno;
                            context.MeldungenHochschule.Add(meldungStorno);
                        }
                    }

                    context.MeldungenHochschule.Add(neueMeldung);
                }
                context.SaveChanges();
            }

            return true;
        }

        internal static void MarkiereAlsBearbeitet(MeldungKrankenkasse? meldung)
        {
            if (meldung == null)
                return;

            using (eSMVContext context = new())
            {
                context.MeldungenKrankenkassen.Attach(meldung);
                meldung.DatumBearbeitung = DateTime.Now;
                context.SaveChanges();
            }
        }

        internal static void UpdateKategorie(Student student, eKategorie? kategorie)
        {
            using (eSMVContext context = new())
            {
                context.Students.Attach(student);
                student.Kategorie = kategorie;
                context.SaveChanges();
            }
        }

        internal static void UpdateNotiz(Student student, string? notiz)
        {
            using (eSMVContext context = new())
            {
                context.Students.Attach(student);
                student.Notiz = notiz;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Only DatumEinschreibung set gives true. With both dates set, only an enrolment strictly
        /// later than the exmatriculation counts as immatriculated.
        /// </summary>
        private static bool IstImmatrikuliert(Student student)
        {
            if (student.DatumEinschreibung == null)
            {
                return false;
            }
            if (student.DatumEinschreibung != null && student.DatumExmatrikulation == null)
            {
                return true;
            }

            // Example: enrolment 1 Oct and exmatriculation 30 Sep give true. Equal dates give
            // false here but true in IstExmatrikuliert, so a tie counts as exmatriculated.
            return student.DatumEinschreibung > student.DatumExmatrikulation;
        }

        /// <summary>
        /// Mirrors IstImmatrikuliert, using &gt;= for the final comparison so that the two methods
        /// never both return true.
        /// </summary>
        private static bool IstExmatrikuliert(Student student)
        {
            if (student.DatumExmatrikulation == null)
            {
                return false;
            }
            if (student.DatumExmatrikulation != null && student.DatumEinschreibung == null)
            {
                return true;
            }

            return student.DatumExmatrikulation >= student.DatumEinschreibung;
        }

        /// <summary>
        /// Returns a cancellation only when the student is already in the state the new report
        /// would set, such as immatriculating an immatriculated student. Otherwise it returns null.
        /// </summary>
        private static MeldungHochschule? ErstelleStornoMeldung(eMeldegrund meldegrund, Student student)
        {
            // prüfe, ob eine Meldung ändert
            if ((meldegrund == eMeldegrund.BeginnStudium && IstImmatrikuliert(student)) ||
                (meldegrund == eMeldegrund.EndeStudium && IstExmatrikuliert(student)))
            {
                // Uses its own context only for reading. The cancellation it returns is added to
                // the caller's context.
                using (eSMVContext context = new eSMVContext())
                {
                    // Candidates are the student's reports with the same reason that failed
                    // neither in processing nor were cancelled and are not cancellations
                    // themselves. The most recent one by Zeitpunkt is cancelled.
                    var queryStornoMeldung = context.MeldungenHochschule.Where(x => x.StudentId.Equals(student.Id) && x.Meldegrund == meldegrund && x.Status != eStatus.VerarbeitungFehler && x.Status != eStatus.Storniert && !x.IstStorno);
                    var zuStornierendeMeldung = queryStornoMeldung.OrderByDescending(x => x.Zeitpunkt).FirstOrDefault();

                    if (zuStornierendeMeldung != null)
                    {
                        // The copy keeps the original's Zeitpunkt. ErstelleMeldung overwrites it
                        // with the batch timestamp minus one second.
                        MeldungHochschule meldungStorno = zuStornierendeMeldung.Copy();
                        meldungStorno.StornoDatensatzId = zuStornierendeMeldung.DatensatzId;
                        meldungStorno.IstStorno = true;
                        return meldungStorno;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike ErstelleStornoMeldung, this picks reports with status VerarbeitungFehler too. It
        /// also links the cancellation to the student's last health-insurance report.
        /// </summary>
        public static void StorniereLetzteExmatrikulation(Student student)
        {
            DateTime zeitpunktStorno = DateTime.Now;

            Trace.Info("Storno Exmatrikulation bei Begleichung");

            using (eSMVContext context = new eSMVContext())
            {
                context.Students.Attach(student);
                // Erstellt marks the new cancellation as unsent, which blocks ErstelleMeldung for
                // this student until it is sent or deleted.
                student.Status = eStatus.Erstellt;

                var query = context.MeldungenHochschule.Where(x => x.StudentId.Equals(student.Id) && x.Meldegrund == eMeldegrund.EndeStudium && !x.IstStorno && x.Status != eStatus.Storniert);
                // First throws if the student has no exmatriculation report that is neither a
                // cancellation nor cancelled; callers must ensure one exists.
                MeldungHochschule zuStornierendeMeldung = query.OrderByDescending(x => x.Zeitpunkt).First();

                MeldungHochschule meldungStorno = zuStornierendeMeldung.Copy();
                meldungStorno.Zeitpunkt = zeitpunktStorno;
                meldungStorno.StornoDatensatzId = zuStornierendeMeldung.DatensatzId;
                meldungStorno.IstStorno = true;
                meldungStorno.MeldungKrankenkasseId = student.LetzteMeldungId;

                context.MeldungenHochschule.Add(meldungStorno);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Soft delete: the row stays and only the flag and the date are set, and
        /// WiederherstellenStudent undoes both.
        /// </summary>
        public static void LoescheStudenten(Student student)
        {
            Trace.Info("Lösche Student " + student.Id);

            using (var context = new eSMVContext())
            {
                // The properties are set after Attach. Set before it, they would count as the
                // unchanged state and nothing would be written.
                context.Attach(student);
                student.IstGeloescht = true;
                student.DatumGeloescht = DateTime.Now;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Removes unsent university reports, undoes the processed mark each one put on its
        /// health-insurance report, and recomputes the status of each affected student.
        /// </summary>
        internal static void LoescheMeldungen(List<MeldungHochschule> meldungen)
        {
            Trace.Info($"Lösche {meldungen.Count} noch nicht versendete Meldungen");

            // The removals are not saved yet, so GetLetzterStatus would still find these reports
            // in the database. Their ids are passed in to leave them out.
            HashSet<string> idStornierterOderGeloeschterMeldung = meldungen.Select(x => x.DatensatzId).ToHashSet();

            using (var context = new eSMVContext())
            {
                foreach (var meldung in meldungen)
                {
                    if (meldung.MeldungKrankenkasse != null)
                    {
                        context.MeldungenKrankenkassen.Attach(meldung.MeldungKrankenkasse);
                        // Resets the processed date that ErstelleMeldung set when it linked the
                        // report.
                        meldung.MeldungKrankenkasse.DatumBearbeitung = null;
                    }

                    context.MeldungenHochschule.Remove(meldung);

                    // Status des Studenten korrigieren
                    Student student = context.Students.Find(meldung.StudentId);
                    context.Students.Attach(student);
                    // For a student with several deleted reports this runs once per report, with
                    // the same exclusion set and so the same result.
                    student.Status = GetLetzterStatus(student, context, idStornierterOderGeloeschterMeldung);
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// The passed report is not changed. Only a cancellation copy with the current time is
        /// added, and the student's status is set.
        /// </summary>
        internal static void StorniereMeldung(MeldungHochschule meldung)
        {
            Trace.Info("Storniere Meldung " + meldung.DatensatzId);
            DateTime zeitpunkt = DateTime.Now;

            using (var context = new eSMVContext())
            {
                MeldungHochschule meldungStorno = meldung.Copy();
                meldungStorno.Zeitpunkt = zeitpunkt;
                meldungStorno.StornoDatensatzId = meldung.DatensatzId;
                meldungStorno.IstStorno = true;

                // Find loads the student into this context, so the status change is saved with the
                // cancellation.
                meldung.Student = context.Students.Find(meldung.StudentId);
                // Setting Erstellt marks the student as having an unsent report, which
                // blocks new reports in ErstelleMeldung until it is sent or deleted.
                meldung.Student.Status = eStatus.Erstellt;

                context.MeldungenHochschule.Add(meldungStorno);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Every report of the sending is added again as an unsent report with the current
        /// timestamp, and each affected student is set to Erstellt.
        /// </summary>
        internal static void KopiereMeldungen(SendungHochschule sendung)
        {
            Trace.Info("Kopiere Meldungen der Sendung " + sendung.Id);
            DateTime zeitpunkt = DateTime.Now;

            using (eSMVContext context = new())
            {
                // The SendungId null check keeps reports without a sending out of the comparison.
                var query = context.MeldungenHochschule.Where(x => x.SendungId != null && x.SendungId.Equals(sendung.Id));

                foreach (MeldungHochschule meldung in query)
                {
                    MeldungHochschule neueMeldung = meldung.Copy();
                    // The copies get the current time and status Erstellt, so they sort as the
                    // newest reports and count as unsent.
                    neueMeldung.Zeitpunkt = zeitpunkt;
                    neueMeldung.Status = eStatus.Erstellt;
                    Student student = context.Students.Find(meldung.StudentId);
                    context.Students.Attach(student);
                    student.Status = eStatus.Erstellt;

                    context.MeldungenHochschule.Add(neueMeldung);
                }

                context.SaveChanges();
            }
        }

        internal static void WiederherstellenStudent(Student student)
        {
            Trace.Info("Student wiederherstellen (" + student.Id + ")");

            using (eSMVContext context = new())
            {
                context.Attach(student);
                student.IstGeloescht = false;
                student.DatumGeloescht = null;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Add marks the student as new, so SaveChanges inserts it.
        /// </summary>
        internal static void ErstelleStudent(Student student)
        {
            Trace.Info("Neuen Studenten erstellen (" + student.Id + ")");

            using (eSMVContext context = new())
            {
                context.Students.Add(student);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Returns the status of the student's newest remaining report across health-insurance and
        /// university reports, or None if there is none. The set holds ids to skip. It is matched
        /// against Id for health-insurance reports and against DatensatzId for university reports.
        /// </summary>
        internal static eStatus GetLetzterStatus(Student student, eSMVContext context, HashSet<string> idStornierterOderGeloeschterMeldung)
        {
            // Suche im umgekehrter Reihenfolge nach einem Eintrag, der den Student betrifft
            var queryMeldungenKrankenkassen = context.MeldungenKrankenkassen.Where(x =>
                x.StudentId == student.Id && x.Status != eStatus.Storniert && !idStornierterOderGeloeschterMeldung.Contains(x.Id))
                .Where(x => !x.IstStorno || (x.StornierteMeldung != null && x.StornierteMeldung.DatumBearbeitung != null));
            // The two conditions differ only in the IstStorno and Status parts. So a university
            // report is dropped only when it is a cancellation still in status Erstellt, that is,
            // an unsent cancellation.
            var queryMeldungenHochschulen = context.MeldungenHochschule.Where(x =>
                x.StudentId == student.Id && x.Status != eStatus.Storniert).Where(x =>
                    (!x.IstStorno && !idStornierterOderGeloeschterMeldung.Contains(x.DatensatzId)) || // noch nicht versendete, nicht stornierte Meldungen
                    (x.Status != eStatus.Erstellt && !idStornierterOderGeloeschterMeldung.Contains(x.DatensatzId))); // Rückmeldungen und versendete Meldungen

            // AsEnumerable runs the first query and switches to memory, so both result sets are
            // merged and ordered by Zeitpunkt on the client. The newest entry's status wins.
            return queryMeldungenKrankenkassen.AsEnumerable<Meldung>().Concat(queryMeldungenHochschulen).OrderByDescending(x => x.Zeitpunkt).FirstOrDefault()?.Status ?? eStatus.None;
        }

        /// <summary>
        /// Kvnr wins when it is set and matches. Otherwise the match is on surname, first name and
        /// birth date of the report's Student.
        /// </summary>
        internal static Student? FindStudent(MeldungKrankenkasse meldung, eSMVContext context)
        {
            Student student = null;
            // With no Kvnr or no Kvnr match, the name lookup runs. That needs meldung.Student to
            // be set, since its properties are read.
            if (meldung.Kvnr != null)
            {
                student = FindStudentByKvnr(meldung.Kvnr, context);
            }

            if (student == null)
            {
                student = FindStudentByName(meldung.Student, context);
            }

            return student;
        }

        internal static Student? FindStudent(MeldungHochschule meldung, eSMVContext context)
        {
            Student student = null;
            if (meldung.Kvnr != null)
            {
                student = FindStudentByKvnr(meldung.Kvnr, context);
            }

            if (student == null)
            {
                student = FindStudentByName(meldung.Student, context);
            }
            return student;
        }

        private static Student? FindStudentByKvnr(string kvnr, eSMVContext context)
        {
            // Local also holds students added to this context but not yet saved, which a database
            // query cannot see. Looking there first avoids a second instance of the same student.
            Student student = context.Students.Local.FirstOrDefault(x => x.Kvnr == kvnr);
            if (student == null)
            {
                // noch nicht im RAM, in DB suchen
                student = context.Students.FirstOrDefault(x => x.Kvnr == kvnr);
            }
            return student;
        }

        private static Student? FindStudentByName(Student student, eSMVContext context)
        {
            // All three fields must match exactly. The first hit is taken when several students
            // match.
            Student studentInRam = context.Students.Local.FirstOrDefault(x => x.Nachname == student.Nachname && x.Vorname == student.Vorname &&
                                                                                x.Geburtsdatum == student.Geburtsdatum);

            if (studentInRam == null)
            {
                studentInRam = context.Students.FirstOrDefault(x => x.Nachname == student.Nachname && x.Vorname == student.Vorname &&
                                                                                x.Geburtsdatum == student.Geburtsdatum);
            }
            return studentInRam;
        }

        /// <summary>
        /// Starting from a true predicate lets every criterion be joined with And, and with no
        /// criteria set every report matches. IstGefiltert is reset first and set by each criterion
        /// that applies.
        /// </summary>
        internal static ExpressionStarter<MeldungHochschule> GetFilterMeldungHS(Filter filter)
        {
            var pred = PredicateBuilder.New<MeldungHochschule>(true);
            filter.IstGefiltert = false;

            if (!string.IsNullOrEmpty(filter.Vorname))
            {
                // LIKE with % on both sides matches the input anywhere in the field. A % or _
                // typed by the user acts as a wildcard.
                pred = pred.And(m => EF.Functions.Like(m.Vorname, string.Format("%{0}%", filter.Vorname)));
                filter.IstGefiltert = true;
            }

            if (!string.IsNullOrEmpty(filter.Nachname))
            {
                pred = pred.And(m => EF.Functions.Like(m.Nachname, string.Format("%{0}%", filter.Nachname)));
                filter.IstGefiltert = true;
            }

            if (!string.IsNullOrEmpty(filter.Kvnr))
            {
                pred = pred.And(m => EF.Functions.Like(m.Kvnr, string.Format("%{0}%", filter.Kvnr)));
                filter.IstGefiltert = true;
            }

            if (!string.IsNullOrEmpty(filter.Krankenkasse))
            {
                // The null check on Kasse keeps reports without a health insurer from being
                // matched.
                pred = pred.And(m =>
                    m.Kasse != null && EF.Functions.Like(m.Kasse.Bezeichnung, string.Format("%{0}%", filter.Krankenkasse)));
                filter.IstGefiltert = true;
            }

            if (filter.Meldegrund != null && filter.Meldegrund != eMeldegrund.None)
            {
                pred = pred.And(m => m.Meldegrund == filter.Meldegrund);
                filter.IstGefiltert = true;
            }

            if (filter.Zeitpunkt != null)
            {
                // Compares the date part of Zeitpunkt with the whole filter value, so it matches
                // only when filter.Zeitpunkt has no time of day.
                pred = pred.And(m => m.Zeitpunkt.Date.Equals(filter.Zeitpunkt));
                filter.IstGefiltert = true;
            }

            if (filter.Status != eStatus.None)
            {
                // NeueMeldung is a group value: it matches every status listed in
                // Konstanten.STATUS_NEUEMELDUNG instead of itself.
                if (filter.Status == eStatus.NeueMeldung)
                {
                    pred = pred.And(m => Konstanten.STATUS_NEUEMELDUNG.Contains(m.Status));
                }
                else
                {
                    pred = pred.And(m => m.Status == filter.Status);
                }

                filter.IstGefiltert = true;
            }


            return pred;
        }

        /// <summary>
        /// Same scheme as GetFilterMeldungHS, adding a filter on IstStorniert and splitting the
        /// insurance-status reason into two filter choices.
        /// </summary>
        internal static ExpressionStarter<MeldungKrankenkasse> GetFilterMeldungKK(Filter filter)
        {
            var pred = PredicateBuilder.New<MeldungKrankenkasse>(true);
            filter.IstGefiltert = false;

            if (!string.IsNullOrEmpty(filter.Vorname))
            {
                pred = pred.And(m => EF.Functions.Like(m.Vorname, string.Format("%{0}%", filter.Vorname)));
                filter.IstGefiltert = true;
            }

            if (!string.IsNullOrEmpty(filter.Nachname))
            {
                pred = pred.And(m => EF.Functions.Like(m.Nachname, string.Format("%{0}%", filter.Nachname)));
                filter.IstGefiltert = true;
            }

            if (!string.IsNullOrEmpty(filter.Kvnr))
            {
                pred = pred.And(m => EF.Functions.Like(m.Kvnr, string.Format("%{0}%", filter.Kvnr)));
                filter.IstGefiltert = true;
            }

            if (!string.IsNullOrEmpty(filter.Krankenkasse))
            {
                pred = pred.And(m =>
                    m.Kasse != null && EF.Functions.Like(m.Kasse.Bezeichnung, string.Format("%{0}%", filter.Krankenkasse)));
                filter.IstGefiltert = true;
            }

            if (filter.Meldegrund != null && filter.Meldegrund != eMeldegrund.None)
            {
                // Notices 10 carry 1 when the student is insured; 99 stands for the others.
                if (filter.Meldegrund == eMeldegrund.Versicherungsstatus)
                {
                    pred = pred.And(m => m.Meldegrund == eMeldegrund.Versicherungsstatus && m.MeldegrundWert == Constant.MELDEGRUND_ISTVERSICHERT);
                }
                else if (filter.Meldegrund == eMeldegrund.VersicherungsstatusNichtVersichert)
                {
                    // VersicherungsstatusNichtVersichert is only a filter choice. It matches
                    // stored reports with reason Versicherungsstatus whose value differs from the
                    // insured value.
                    pred = pred.And(m => m.Meldegrund == eMeldegrund.Versicherungsstatus && m.MeldegrundWert != Constant.MELDEGRUND_ISTVERSICHERT);
                }
                else
                {
                    pred = pred.And(m => m.Meldegrund == filter.Meldegrund);
                }
                filter.IstGefiltert = true;
            }

            if (filter.IstStorniert != null)
            {
                // A null IstStorniert means no filter, and true or false must match exactly.
                pred = pred.And(m => m.IstStorniert == filter.IstStorniert);
                filter.IstGefiltert = true;
            }

            if (filter.Zeitpunkt != null)
            {
                pred = pred.And(m => m.Zeitpunkt.Date.Equals(filter.Zeitpunkt));
                filter.IstGefiltert = true;
            }

            if (filter.Status != eStatus.None)
            {
                if (filter.Status == eStatus.NeueMeldung)
                {
                    pred = pred.And(m => Konstanten.STATUS_NEUEMELDUNG.Contains(m.Status));
                }
                else
                {
                    pred = pred.And(m => m.Status == filter.Status);
                }

                filter.IstGefiltert = true;
            }


            return pred;
        }

        /// <summary>
        /// Builds the student filter by the same scheme, adding criteria for enrolment,
        /// exmatriculation, insurance and category.
        /// </summary>
        internal static ExpressionStarter<Student> GetFilter(Filter filter)
        {
            var pred = PredicateBuilder.New<Student>(true);
            filter.IstGefiltert = false;

            if (!string.IsNullOrEmpty(filter.Vorname))
            {
                pred = pred.And(m => EF.Functions.Like(m.Vorname, string.Format("%{0}%", filter.Vorname)));
                filter.IstGefiltert = true;
            }

            if (!string.IsNullOrEmpty(filter.Nachname))
            {
                pred = pred.And(m => EF.Functions.Like(m.Nachname, string.Format("%{0}%", filter.Nachname)));
                filter.IstGefiltert = true;
            }

            if (!string.IsNullOrEmpty(filter.Kvnr))
            {
                pred = pred.And(m => EF.Functions.Like(m.Kvnr, string.Format("%{0}%", filter.Kvnr)));
                filter.IstGefiltert = true;
            }

            if (filter.IstImmatrikuliert != null)
            {
                // Only checks whether the date is set. Unlike IstImmatrikuliert, it does not
                // compare it with DatumExmatrikulation, so an exmatriculated student with an
                // enrolment date still matches true.
                if (filter.IstImmatrikuliert.Value)
                {
                    pred = pred.And(m => m.DatumEinschreibung.HasValue);
                }
                else
                {
                    pred = pred.And(m => m.DatumEinschreibung == null);
                }
                filter.IstGefiltert = true;
            }

            if (filter.IstExmatrikuliert != null)
            {
                if (filter.IstExmatrikuliert.Value)
                {
                    pred = pred.And(m => m.DatumExmatrikulation.HasValue);
                }
                else
                {
                    pred = pred.And(m => m.DatumExmatrikulation == null);
                }
                filter.IstGefiltert = true;
            }


            if (!string.IsNullOrEmpty(filter.Krankenkasse))
            {
                pred = pred.And(m =>
                    m.Kasse != null && EF.Functions.Like(m.Kasse.Bezeichnung, string.Format("%{0}%", filter.Krankenkasse)));
                filter.IstGefiltert = true;
            }

            if (filter.IstVersichert != null)
            {
                // A null IstVersichert leaves insurance status unfiltered.
                pred = pred.And(m => m.IstVersichert == filter.IstVersichert.Value);
                filter.IstGefiltert = true;
            }

            // None means no category filter.
            if (filter.Kategorie != eKategorie.None)
            {
                pred = pred.And(m => m.Kategorie == filter.Kategorie);
                filter.IstGefiltert = true;
            }

            if (filter.Status != eStatus.None)
            {
                if (filter.Status == eStatus.NeueMeldung)
                {
                    // As for reports, NeueMeldung selects every status in the group rather than
                    // one value.
                    pred = pred.And(m => Konstanten.STATUS_NEUEMELDUNG.Contains(m.Status));
                }
                else
                {
                    pred = pred.And(m => m.Status == filter.Status);
                }
                filter.IstGefiltert = true;
            }

            return pred;
        }
    }
}
