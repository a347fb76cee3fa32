/*
 * Lists university reports that have no SendungId yet and lets the user send or delete all or only
 * the selected ones. Reload loads at most MAX_MELDUNGEN of them, ordered by last and first name,
 * and Count receives the full total. Senden and Loeschen both widen the selection to linked storno
 * and correction partners and ask for confirmation. Senden then also checks that three Dakota
 * directories are empty and runs Versand.SendeMeldungen in a progress dialog. All three commands
 * are enabled only when the list is non-empty, IsBusy is false and IstZeigeGesendet is false.
 */
using Norbemex.Smv;
using Norbemex.Smv.Crosscutting.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using UI.Business;
using UI.Commands;
using UI.EF;
using UI.Models;
using UI.Services;
using UI.Views;

namespace UI.ViewModels;

/// <summary>
/// ViewModel für Meldungen senden
/// </summary>
public class ViewModelVersand : ViewModelBase
{
    private List<MeldungHochschule> meldungenHochschule;
    private int tabIndex = 0;
    private bool istZeigeGesendet = false;

    /// <summary>
    /// Senden Alle
    /// </summary>
	public ICommand CommandSendenAlle => new DelegateCommand(x =>
                    {
                        // "All" means the loaded list, which is capped at MAX_MELDUNGEN, not every
                        // unsent report in the database.
                        Senden(true);
                    }, () => MeldungenHochschule?.Any() == true && !IsBusy && !IstZeigeGesendet);

    /// <summary>
    /// Senden
    /// </summary>
    public ICommand CommandSenden => new DelegateCommand(x =>
                    {
                        Senden(false);
                    }, () => MeldungenHochschule?.Any() == true && !IsBusy && !IstZeigeGesendet);

    /// <summary>
    /// Löschen
    /// </summary>
    public ICommand CommandLoeschen => new DelegateCommand(x => Loeschen(),
        () => MeldungenHochschule?.Any() == true && !IsBusy && !IstZeigeGesendet);

    protected override void Reload()
    {
        using (var context = new eSMVContext())
        {
            // Related entities are loaded eagerly because the context is disposed at the end of
            // Reload.
            var query = context.MeldungenHochschule
                .Where(x => x.SendungId == null)
                .Include(x => x.Kasse)
                .Include(x => x.MeldungKrankenkasse)
                .Include(x => x.KorrigierteMeldung)
                .Include(x => x.StornierteMeldung).ThenInclude(x => x!.MeldungKrankenkasse)
                .OrderBy(x => x.Nachname)
                    .ThenBy(x => x.Vorname);
            // The list holds at most MAX_MELDUNGEN entries, while Count below is the full total,
            // so Count can be larger than the list.
            MeldungenHochschule = [.. query.Take(Konstanten.MAX_MELDUNGEN)];
            Count = query.Count();
        }
    }

    /// <summary>
    /// Gewählter Tab
    /// </summary>
    public int TabIndex { get => tabIndex; set { tabIndex = value; OnPropertyChanged(nameof(TabIndex)); } }

    /// <summary>
    /// Ausgangsmeldungen gesendet anzeigen
    /// </summary>
    public bool IstZeigeGesendet { get => istZeigeGesendet; set { istZeigeGesendet = value; OnPropertyChanged(nameof(IstZeigeGesendet)); } }

    /// <summary>
    /// Ausgangsmeldungen Hochschule
    /// </summary>
    public List<MeldungHochschule> MeldungenHochschule { get => meldungenHochschule; set { meldungenHochschule = value; OnPropertyChanged(nameof(MeldungenHochschule)); } }

    /// <summary>
    /// With alle false, the selection grows to include linked partners. A selected correction whose
    /// corrected report has a storno pulls in that storno, and a selected storno whose cancelled
    /// report has a correction pulls in that correction. Partners are only included if they are in
    /// the loaded list.
    /// </summary>
    private void Senden(bool alle)
    {
        List<MeldungHochschule> meldungen;
        if (alle)
        {
            meldungen = MeldungenHochschule;
        }
        else
        {
            // nur selektierte Datensätze senden
            HashSet<string> ids = new(MeldungenHochschule
                .Where(x => x.IsSelected)
                .Select(x => x.DatensatzId));
            // ergänze Storno/Korrektur
            foreach (var id in MeldungenHochschule
                   .Where(x => x.IsSelected && x.IstKorrektur && x.KorrigierteMeldung?.StornoMeldung is not null)
                   .Select(x => x.KorrigierteMeldung.StornoMeldung.DatensatzId))
            {
                // A partner without an id is skipped.
                if (id is not null)
                {
                    ids.Add(id);
                }
            }
            // ergänze Korrektur/Storno
            foreach (var id in MeldungenHochschule
                   .Where(x => x.IsSelected && x.IstStorno && x.StornierteMeldung?.KorrekturMeldung is not null)
                   .Select(x => x.StornierteMeldung?.KorrekturMeldung.DatensatzId))
            {
                if (id is not null)
                {
                    ids.Add(id);
                }
            }
            meldungen = MeldungenHochschule
                .Where(x => ids.Contains(x.DatensatzId))
                .ToList();
        }

        // An empty selection returns silently, without a confirmation prompt.
        if (meldungen.Count == 0)
        {
            return;
        }

        if (MessageBox.Show($"Es werden {meldungen.Count} Meldungen gesendet.{Environment.NewLine}" +
                            $"{Environment.NewLine}Fortfahren?", "Meldungen senden", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
        {
            return;
        }

        try
        {
            // The checks short-circuit: the first non-empty directory shows its own prompt and
            // stops sending, and the remaining directories are not checked.
            if (!IstDakotaVerzeichnisLeer(Settings.Dakota.DirDaten)
            || !IstDakotaVerzeichnisLeer(Settings.Dakota.DirExtra)
            ||!IstDakotaVerzeichnisLeer(Settings.Dakota.DirRückmeldungen))
            {
                return;
            }

            var dialogView = new DialogFortschritt("Versand");
            dialogView.SetDoWorkMethod((worker, o) =>
            {
                Versand.SendeMeldungen(meldungen, worker as BackgroundWorker);
            });
            dialogView.ShowDialog();
            // Called whatever the dialog's outcome, including error and cancellation.
            OnDataChanged();
            if (dialogView.Fehler is not null)
            {
                Trace.Fehler(dialogView.Fehler.Message);
            }
            // The success message appears only when the work neither failed nor was cancelled.
            if (dialogView.Fehler is null && !dialogView.Abgebrochen)
            {
                MessageBox.Show("Meldungen wurden erfolgreich versendet", "Meldungen senden", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            
        }
        catch (Exception e)
        {
            // Catches exceptions from the directory checks and the dialog setup. Errors inside the
            // worker are reported through dialogView.Fehler instead.
            Trace.Fehler($"Fehler bei Senden: {e}");
            MessageBox.Show("Fehler beim Senden: " + e.Message, "Senden", MessageBoxButton.OK, MessageBoxImage.Stop);
        }
    }

    /// <summary>
    /// Prüft ob Dakota Verzeichnis leer ist.
    /// </summary>
    /// <returns>False wenn nicht leer, verzweigt zum Explorer.</returns>
    private bool IstDakotaVerzeichnisLeer(string dir)
    {
        // Returns false for any non-empty directory, whether or not the user chooses to open it in
        // Explorer.
        if (!Funktionen.IstVerzeichnisLeer(dir))
        {
            if (MessageBox.Show($"Das Verzeichnis '{dir}' ist nicht leer.{Environment.NewLine}Sichern Sie die Daten in ein anderes Verzeichnis und versuchen Sie es erneut.{Environment.NewLine}{Environment.NewLine}Möchten Sie das Verzeichnis jetzt anzeigen?"
                               , "Verarbeitung nicht möglich", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                Funktionen.StarteDatei(dir);
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Uses the same partner expansion as Senden, so correction and storno pairs are deleted
    /// together.
    /// </summary>
    private void Loeschen()
    {
        // nur selektierte Datensätze löschen
        HashSet<string> ids = new(MeldungenHochschule
            .Where(x => x.IsSelected)
            .Select(x => x.DatensatzId));
        // ergänze Storno/Korrektur
        foreach (var id in MeldungenHochschule
               .Where(x => x.IsSelected && x.IstKorrektur && x.KorrigierteMeldung?.StornoMeldung is not null)
               .Select(x => x.KorrigierteMeldung.StornoMeldung.DatensatzId))
        {
            if (id is not null)
            {
                ids.Add(id);
            }
        }
        // ergänze Korrektur/Storno
        foreach (var id in MeldungenHochschule
               .Where(x => x.IsSelected && x.IstStorno && x.StornierteMeldung?.KorrekturMeldung is not null)
               .Select(x => x.StornierteMeldung?.KorrekturMeldung.DatensatzId))
        {
            if (id is not null)
            {
                ids.Add(id);
            }
        }

        var meldungen = MeldungenHochschule
            .Where(x => ids.Contains(x.DatensatzId))
            .ToList();

        if (meldungen.Count == 0)
        {
            return;
        }

        if (MessageBox.Show($"Es werden {meldungen.Count} Meldungen gelöscht.{Environment.NewLine}" +
                            $"{Environment.NewLine}Fortfahren?", "Meldungen löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
        {
            // Declining returns before OnDataChanged, so the list stays as it is.
            return;
        }

        try
        {
            StudentenRepository.LoescheMeldungen(meldungen);
        }
        catch (Exception e)
        {
            Trace.Fehler($"Fehler beim Löschen von Meldungen: {e}");
            MessageBox.Show("Die Meldungen konnten nicht gelöscht werden: " + e.Message, "Löschen", MessageBoxButton.OK, MessageBoxImage.Stop);
        }
        // Runs after both success and a failed delete, so the list reflects whatever was actually
        // removed.
        OnDataChanged();
    }
}
