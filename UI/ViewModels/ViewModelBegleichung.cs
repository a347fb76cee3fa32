/*
 * Lists insured, not deleted, exmatriculated students whose status is MeldungBegleichung and whose
 * latest report has no DatumBearbeitung, and lets the user reverse the exmatriculation of one of
 * them. Reload opens a fresh context on each call and combines the user filter from
 * StudentenRepository with these fixed conditions. Stornieren works on the selected student and
 * then calls OnDataChanged.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Norbemex.Smv.Crosscutting.Models;
using Microsoft.EntityFrameworkCore;
using UI.Business;
using UI.Commands;
using UI.EF;

namespace UI.ViewModels
{
    public class ViewModelBegleichung : ViewModelBase
    {
        public ICommand CommandStorno => new DelegateCommand(x => Stornieren(), CanExecute);

        //---------------------------------------------------------------------
        // Konstruktor
        //---------------------------------------------------------------------
        public ViewModelBegleichung() : base()
        {
        }

        //---------------------------------------------------------------------
        // Neu einlesen
        //---------------------------------------------------------------------
        protected override void Reload()
        {
            using var context = new eSMVContext();
            var filter = StudentenRepository.GetFilter(Filter);
            // Count applies only the fixed conditions and ignores the user filter, while
            // AnzahlGefiltert applies both; e.g. 120 matching students of which 80 pass the
            // filter, with MaxDatensaetze 50, give Count 120, AnzahlGefiltert 80 and 50 loaded
            // rows.
            Count = context.Students.Count(x => !x.IstGeloescht && x.IstVersichert && x.DatumExmatrikulation != null && x.Status == eStatus.MeldungBegleichung && x.LetzteMeldung.DatumBearbeitung == null);
            // Kasse and LetzteMeldung are included so they are loaded before the context is
            // disposed at the end of Reload.
            var result = context.Students.Where(filter).Where(x => !x.IstGeloescht && x.IstVersichert && x.DatumExmatrikulation != null && x.Status == eStatus.MeldungBegleichung && x.LetzteMeldung.DatumBearbeitung == null).Include(x => x.Kasse).Include(x => x.LetzteMeldung);
            AnzahlGefiltert = result.Count();
            Studenten = result.Take(Settings.ProgrammSettings.MaxDatensaetze).ToList();
            SetFilterText();
        }

        //---------------------------------------------------------------------
        // Datensatz(e) stornieren
        //---------------------------------------------------------------------
        private void Stornieren()
        {
            try
            {
                if (!Studenten.Any()) return;
                // Without a selection the first listed student is taken, so the command still
                // works when nothing is highlighted; an empty list has already ended the call.
                if (AuswahlStudent == null) AuswahlStudent = Studenten.First();

                if (MessageBox.Show($"Die Exmatrikulation des Studenten '{AuswahlStudent.VorUndNachname}' wird storniert.{Environment.NewLine}{Environment.NewLine}Fortfahren?", "Exmatrikulation stornieren", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;

                StudentenRepository.StorniereLetzteExmatrikulation(AuswahlStudent);
                OnDataChanged();
            }
            catch(Exception e)
            {
                Norbemex.Smv.Trace.Fehler($"Fehler bei Storno Exmatrikulation bei Begleichung: {e}");
                MessageBox.Show("Fehler: " + e.Message + ". Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.", "Storno Exmatrikulation", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
