/*
 * Edits the stored routings in memory and writes the whole list back on save. The constructor
 * loads every routing once into the observable Routings collection; Neu and Loeschen change only
 * that collection, so nothing reaches the database until Speichern. Speichern checks the entries,
 * replaces all stored routings with the edited list in one SaveChanges call and then raises Close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using UI.Commands;
using UI.EF;
using Norbemex.Smv;

namespace UI.ViewModels
{
    public class ViewModelDateifolgenummer : ViewModelBase
    {
        private ObservableCollection<Routing>? routings;

        /// <summary>
        /// Raised only after a successful save, never when a check fails or an exception is caught.
        /// </summary>
        public event EventHandler? Close;
        public ICommand CommandSpeichern => new DelegateCommand(x => Speichern());
        public ICommand CommandNeu => new DelegateCommand(x => Neu());
        public ICommand CommandLoeschen => new DelegateCommand(x => Loeschen());

        public ObservableCollection<Routing> Routings
        {
            get => routings!; set
            {
                routings = value;
                OnPropertyChanged(nameof(Routings));
            }
        }

        /// <summary>
        /// Declared non-null but may still be null when nothing is selected, which Loeschen checks.
        /// </summary>
        public Routing AuswahlRouting { get; set; } = null!;

        //---------------------------------------------------------------------
        // Konstruktor
        //---------------------------------------------------------------------
        public ViewModelDateifolgenummer() : base()
        {
            Routings = new ObservableCollection<Routing>(GetRoutings());
        }

        //---------------------------------------------------------------------
        // Routings laden
        //---------------------------------------------------------------------
        private List<Routing> GetRoutings()
        {
            try
            {
                using var context = new eSMVContext();
                // Annahmestelle is included because the routings are shown and saved after this
                // context has been disposed.
                return context.Routings.Include(x => x.Annahmestelle).ToList();

            }
            catch (Exception e)
            {
                Trace.Fehler($"Fehler beim Anzeigen der Dateifolgenummern: {e}");
                MessageBox.Show("Fehler: " + e.Message);
                // On failure the list starts empty; saving that empty list would pass every check
                // and remove all stored routings.
                return new List<Routing>();
            }
        }

        //---------------------------------------------------------------------
        // Löschen
        //---------------------------------------------------------------------
        private void Loeschen()
        {
            try
            {
                if (AuswahlRouting == null) return;
                // Removes the entry from the edit list only; the database row goes away when
                // Speichern replaces the table.
                Routings.Remove(AuswahlRouting);
            }
            catch (Exception e)
            {
                Trace.Fehler($"Fehler beim Löschen einer Dateifolgenummer: {e}");
                MessageBox.Show("Fehler: " + e.Message);
            }
        }

        //---------------------------------------------------------------------
        // Hinzufügen
        //---------------------------------------------------------------------
        private void Neu()
        {
            try
            {
                // A new entry gets the configured Verfahren and Dateifolgenummer 1 but no Dav, so
                // Speichern refuses to save until a Dav is filled in.
                Routings.Add(new Routing()
                {
                    Verfahren = Settings.ProgrammSettings.Verfahren,
                    Dateifolgenummer = 1
                });
            }
            catch (Exception e)
            {
                Trace.Fehler($"Fehler beim Hinzufügen einer Dateifolgenummer: {e}");
                MessageBox.Show("Fehler: " + e.Message);
            }
        }

        //---------------------------------------------------------------------
        // Speichern
        //---------------------------------------------------------------------
        private void Speichern()
        {
            try
            {
                // All three checks run before the database is touched, so a rejected save leaves
                // the stored routings unchanged.
                if (Routings.Any(x => string.IsNullOrWhiteSpace(x.Dav)))
                {
                    MessageBox.Show("Jede Annahmestelle muss einen Wert enthalten.");
                    return;
                }

                var ungueltigesRouting = Routings.FirstOrDefault(x => !Routing.IsValid(x.Dateifolgenummer));
                if (ungueltigesRouting != null)
                {
                    MessageBox.Show($"Die Dateifolgenummer für die Annahmestelle {ungueltigesRouting.Dav} ist ungültig.");
                    return;
                }
                // Groups by exact Dav string and reports the first value that occurs more than
                // once; e.g. two rows with the same Dav stop the save and name that value.
                var duplikat = Routings.GroupBy(x => x.Dav).Where(x => x.Count() > 1).FirstOrDefault();
                if (duplikat != null)
                {
                    MessageBox.Show($"Die Annahmestelle {duplikat.Key} darf nicht mehrfach angegeben werden.");
                    return;
                }

                using (var context = new eSMVContext())
                {
                    // Deletes every stored routing and marks each list entry, loaded ones
                    // included, as a new row; both take effect in the single SaveChanges call, so
                    // the table ends up matching the list.
                    context.Routings.RemoveRange(context.Routings);
                    foreach (var routing in Routings)
                        context.Entry(routing).State = Microsoft.EntityFrameworkCore.EntityState.Added;
                    context.SaveChanges();
                }
                Close?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Trace.Fehler($"Fehler beim Speichern der Dateifolgenummern: {e}");
                MessageBox.Show("Fehler beim Speichern: " + e.Message);
            }
        }
    }
}
