/*
 * Backs a view of health insurer messages. It loads them with the shared filter and an optional
 * unread-only switch, tracks which are read, and opens enrolment or exmatriculation dialogs for
 * the selected message's student. Choosing a message writes its read time to the database at once
 * and then recounts unread messages. Every database step opens its own context. Rows come back
 * untracked, so a write first attaches the row to the new context. Actions that change data end
 * with OnDataChanged.
 */
using Norbemex.Smv.Crosscutting.Models;
using LinqKit;

using Microsoft.EntityFrameworkCore;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using UI.Business;
using UI.Commands;
using UI.EF;
using UI.Views;

namespace UI.ViewModels
{
    public class ViewModelMeldungenKK : ViewModelBase
    {
        private IEnumerable<Meldung> meldungen;

        private MeldungKrankenkasse auswahl;

        private bool istUngelesen;

        private bool istStudentMeldungenAnzeigen;

        /// <summary>
        /// Each getter builds a new command. Both dialog commands need the base to be idle and a
        /// message to be selected.
        /// </summary>
        public ICommand CommandImmatrikulieren { get { return new DelegateCommand(x => ImmatrikuliereStudent(), () => IsNotBusy() && Auswahl != null); } }

        public ICommand CommandExmatrikulieren { get { return new DelegateCommand(x => ExmatrikuliereStudent(), () => IsNotBusy() && Auswahl != null); } }

        public ICommand CommandAlleGelesen { get { return new DelegateCommand(x => SetzeAlleGelesen(), IsNotBusy); } }

        /// <summary>
        /// Enabled whenever a message is selected; the busy state is not consulted here.
        /// </summary>
        public ICommand CommandUngelesen { get { return new DelegateCommand(x => SetzeUngelesen(), () => Auswahl != null); } }

        public ICommand CommandStudentAnzeigen { get { return new DelegateCommand(x => ZeigeStudent(x), () => IsNotBusy() && Auswahl != null); } }

        public IEnumerable<Meldung> MeldungenKrankenkasse
        {
            get { return meldungen; }
            set
            {
                meldungen = value;
                OnPropertyChanged(nameof(MeldungenKrankenkasse));
            }
        }

        public ViewModelMeldungenKK()
        {
            AuswahlMeldegrund = new List<KeyValuePair<eMeldegrund, string>>
                                            {
                                            new KeyValuePair<eMeldegrund, string>(eMeldegrund.None,""),
                                            new KeyValuePair<eMeldegrund, string>(eMeldegrund.Versicherungsstatus,"10 - Versicherung liegt vor"),
                                            new KeyValuePair<eMeldegrund, string>(eMeldegrund.VersicherungsstatusNichtVersichert,"99 - Versicherung liegt nicht vor"),
                                            new KeyValuePair<eMeldegrund, string>(eMeldegrund.Krankenkassenwechsel,"11 - Krankenkassenwechsel"),
                                            new KeyValuePair<eMeldegrund, string>(eMeldegrund.ZahlungsverzugLiegtVor,"12 - Zahlungsverzug"),
                                            new KeyValuePair<eMeldegrund, string>(eMeldegrund.ZahlungsverzugLiegtNichtVor,"13 - Begleichung"),
                                            };
        }

        public List<KeyValuePair<eMeldegrund, string>> AuswahlMeldegrund { get; set; }

        public MeldungKrankenkasse Auswahl
        {
            get { return auswahl; }
            set
            {
                auswahl = value;
                // The new selection is marked as read before the change is announced. A null
                // selection skips the write, and AuswahlStudent then becomes null as well.
                UpdateGelesen(auswahl, true);
                OnPropertyChanged(nameof(Auswahl));
                AuswahlStudent = auswahl?.Student;
            }
        }

        public bool IstUngelesen
        {
            get { return istUngelesen; }
            set
            {
                istUngelesen = value;
                OnPropertyChanged(nameof(IstUngelesen));
                // Besides the property notice, OnDataChanged is raised. Reload reads this flag to
                // keep only rows without DatumGelesen.
                OnDataChanged();
            }
        }

        public bool IstStudentMeldungenAnzeigen
        {
            get { return istStudentMeldungenAnzeigen; }
            set
            {
                istStudentMeldungenAnzeigen = value;
                OnPropertyChanged(nameof(IstStudentMeldungenAnzeigen));
            }
        }

        internal void ImmatrikuliereStudent()
        {
            try
            {
                var student = Auswahl?.Student;
                // Needs the selected message's student; with no selection or no linked student
                // nothing happens.
                if (student is null) return;

                DialogBeginn view = new DialogBeginn(student, 1, false);
                // ShowDialog can return null, and GetValueOrDefault counts that as cancel, so only
                // a confirmed dialog creates a message.
                if (view.ShowDialog().GetValueOrDefault())
                {
                    // The repository takes a list, so the single student is wrapped in one.
                    List<Student> studenten = new List<Student> { student };
                    StudentenRepository.ErstelleMeldung(view.MeldeAuswahl, studenten, true);
                    OnDataChanged();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with the full exception and shown to the user with its
                // message; nothing is rethrown.
                Norbemex.Smv.Trace.Fehler($"Fehler beim Immatrikulieren: {ex}");
                MessageBox.Show($"Fehler: {ex.Message}. Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.", "Immatrikulation", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        internal void ExmatrikuliereStudent()
        {
            try
            {
                var student = Auswahl?.Student;
                if (student is null) return;

                // Same flow as ImmatrikuliereStudent, but with DialogEnde in place of DialogBeginn
                // and without the third argument.
                DialogEnde view = new DialogEnde(student, 1);
                if (view.ShowDialog().GetValueOrDefault())
                {
                    List<Student> studenten = new List<Student> { student };
                    StudentenRepository.ErstelleMeldung(view.MeldeAuswahl, studenten, true);
                    OnDataChanged();
                }
            }
            catch (Exception ex)
            {
                Norbemex.Smv.Trace.Fehler($"Fehler beim Immatrikulieren: {ex}");
                MessageBox.Show($"Fehler: {ex.Message}. Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.", "Immatrikulation", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SetzeAlleGelesen()
        {
            // Only OK proceeds; Cancel or closing the box leaves every message as it is.
            if (MessageBox.Show($"Es werden alle Meldungen als gelesen markiert.{Environment.NewLine}Fortfahren?", "Als gelesen markieren", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                UpdateAlleGelesen();
            }
        }

        private void SetzeUngelesen()
        {
            if (Auswahl is null) return;
            // Clears DatumGelesen on the selection. Selecting the same message again through
            // Auswahl would mark it read once more.
            UpdateGelesen(Auswahl, false);
        }

        private void UpdateAlleGelesen()
        {
            // All messages are updated in one call on the context type; the loaded objects are not
            // touched here.
            eSMVContext.SetAlleKKMeldungenGelesen();
            OnDataChanged();
        }

        private void UpdateGelesen(MeldungKrankenkasse meldung, bool istGelesen)
        {
            if (meldung is null) return;
            // Marking as read only writes when no read time exists yet, so the first read time is
            // kept. Marking as unread always writes.
            if (istGelesen && meldung.DatumGelesen != null) return;

            using (eSMVContext ctx = new eSMVContext())
            {
                // Rows loaded with AsNoTracking belong to no context, so the object is attached
                // unchanged first. Setting DatumGelesen afterwards lets SaveChanges detect and
                // write the change. The same object shown in the list is updated too.
                ctx.MeldungenKrankenkassen.Attach(meldung);
                meldung.DatumGelesen = istGelesen ? DateTime.Now : null;
                ctx.SaveChanges();
            }
            UpdateCount();
        }

        private void UpdateCount()
        {
            using (eSMVContext ctx = new eSMVContext())
            {
                // Counts every unread message, ignoring Filter and IstUngelesen, so it can differ
                // from AnzahlGefiltert.
                Count = ctx.MeldungenKrankenkassen.Where(x => x.DatumGelesen == null).Count();
            }
        }

        protected override void Reload()
        {
            using (eSMVContext ctx = new eSMVContext())
            {
                var filter = StudentenRepository.GetFilterMeldungKK(Filter);
                var query = ctx.MeldungenKrankenkassen.Where(filter).Include(x => x.Kasse).Include(x => x.Student).AsNoTracking();
                // Applied after the shared filter and before ordering and Take, so AnzahlGefiltert
                // also counts only unread rows while the switch is on.
                if (IstUngelesen) { query = query.Where(x => x.DatumGelesen == null); }
                // With 300 unread matches and a MaxDatensaetze of 100, the list shows the 100
                // newest and AnzahlGefiltert is 300.
                MeldungenKrankenkasse = query.OrderByDescending(x => x.Zeitpunkt).Take(Settings.ProgrammSettings.MaxDatensaetze).ToList();
                AnzahlGefiltert = query.Count();
                SetFilterText();
            }
            // Runs after the context above is disposed and opens its own.
            UpdateCount();
        }
    }
}
