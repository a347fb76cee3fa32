/*
 * Shows students awaiting a health-insurer change report and lets the user create that report for
 * one or for all filtered students. Only students that are not deleted, are insured, have status
 * MeldungWechsel and whose last report has no DatumBearbeitung qualify. WechselKrankenkasse opens
 * DialogBeginn and passes the user's choice to StudentenRepository.ErstelleMeldung.
 */
using Norbemex.Smv;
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

namespace UI.ViewModels;

/// <summary>
/// ViewModel für Wechsel der Krankenkasse
/// </summary>
public class ViewModelWechselKrankenkasse : ViewModelBase
{
    /// <summary>
    /// Wechsel der Krankenkasse
    /// </summary>
    public ICommand CommandImmatrikulieren => new DelegateCommand(x => WechselKrankenkasse(), () => GetIsStudentSelected() && CanExecute());

    protected override void Reload()
    {
        using var context = new eSMVContext();

        // keine Filter in Studentseinschreibung Status Hochschule und offene Meldungen Kasse und versichert
        var filter = StudentenRepository.GetFilter(Filter);
        // Count uses only the fixed conditions, while AnzahlGefiltert below also applies the user
        // filter.
        Count = context.Students.Count(x => !x.IstGeloescht 
                && x.IstVersichert
                && x.Status == Norbemex.Smv.Crosscutting.Models.eStatus.MeldungWechsel
                && x.LetzteMeldung.DatumBearbeitung == null);
        var students = context.Students.Where(filter)
            .Where(x => !x.IstGeloescht 
                && x.IstVersichert
                && x.Status == Norbemex.Smv.Crosscutting.Models.eStatus.MeldungWechsel
                && x.LetzteMeldung.DatumBearbeitung == null)
            .Include(x => x.Kasse)
            .Include(x => x.LetzteMeldung);
        AnzahlGefiltert = students.Count();
        // The displayed list is capped at MaxDatensaetze.
        Studenten = students.Take(Settings.ProgrammSettings.MaxDatensaetze).ToList();
        SetFilterText();
    }

    internal void WechselKrankenkasse()
    {
        try
        {
            if (!Studenten.Any())
            {
                return;
            }

            if (AuswahlStudent is null)
            {
                // Without a selection, the first listed student is used.
                AuswahlStudent = Studenten.First();
            }

            DialogBeginn dialog = new(AuswahlStudent, AnzahlGefiltert, datumUebernehmen: true);
            var result = dialog.ShowDialog();
            if (result == true)
            {
                // "All selected" uses Studenten, which holds at most MaxDatensaetze students, even
                // though the dialog was given AnzahlGefiltert.
                List<Student> students = dialog.MeldeAuswahl.IstAlleAusgewaehlt
                    ? Studenten
                    : [AuswahlStudent];
                // No storno is created. OnDataChanged runs only if the repository reports a
                // change.
                bool geaendert = StudentenRepository.ErstelleMeldung(dialog.MeldeAuswahl, students, stornoErstellen: false);
                if (geaendert)
                {
                    OnDataChanged();
                }
            }
        }
        catch (Exception ex)
        {
            Trace.Fehler($"Fehler bei Wechsel der Krankenkasse: {ex}");
            MessageBox.Show($"Fehler: {ex.Message}. Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.", "Krankenkassenwechsel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
