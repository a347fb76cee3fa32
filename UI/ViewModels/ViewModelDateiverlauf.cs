/*
 * Shows the 50 most recent SendungHochschule records with their Verarbeitungsergebnis and
 * Annahmestelle, newest first, and lets the user regenerate all reports of one of them. The
 * constructor starts the inherited asynchronous reload without waiting for it; Reload fills
 * SendungenHochschule, whose setter notifies the view. NeuErstellen gets the chosen record as
 * command parameter, asks for confirmation and hands it to StudentenRepository.KopiereMeldungen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Norbemex.Smv;
using Microsoft.EntityFrameworkCore;
using UI.Business;
using UI.Commands;
using UI.EF;

namespace UI.ViewModels
{
    public class ViewModelDateiverlauf : ViewModelBase
    {
        private List<SendungHochschule>? sendungenHochschule;

        //---------------------------------------------------------------------
        // Buttons
        //---------------------------------------------------------------------
        public ICommand CommandNeuErstellen => new DelegateCommand(x => NeuErstellen(x), () => !IsBusy);

        //---------------------------------------------------------------------
        // Konstruktor
        //---------------------------------------------------------------------
        public ViewModelDateiverlauf() : base()
        {
            // The returned task is not awaited, so the constructor returns at once and
            // SendungenHochschule may still be null when the view first binds.
            ReloadAsync().ConfigureAwait(false);
        }

        //---------------------------------------------------------------------
        // Neu einlesen
        //---------------------------------------------------------------------
        protected override void Reload()
        {
            using var context = new eSMVContext();
            // Sorting happens before Take, so the 50 newest by Zeitpunkt are kept and older ones
            // are not shown; the includes load related data before the context is disposed.
            SendungenHochschule = context.SendungenHochschule
                .Include(x => x.Verarbeitungsergebnis)
                .Include(x => x.Annahmestelle)
                .OrderByDescending(x => x.Zeitpunkt)
                .Take(50)
                .ToList();
        }

        //---------------------------------------------------------------------
        // Properties
        //---------------------------------------------------------------------
        public List<SendungHochschule>? SendungenHochschule 
        { 
            get => sendungenHochschule; 
            set
            {
                sendungenHochschule = value;
                OnPropertyChanged(nameof(SendungenHochschule));
            }
        }

        //---------------------------------------------------------------------
        // Alle Meldungen neu erzeugen
        //---------------------------------------------------------------------
        private void NeuErstellen(object x)
        {
            var sendung = x as SendungHochschule;
            // Any parameter that is not a SendungHochschule, null included, is ignored without a
            // message.
            if (sendung == null) return;

            try
            {
                if (MessageBox.Show($"Alle Meldungen der Datei '{sendung.Dateiname}' werden neu erstellt und unter 'Versand' angezeigt.{Environment.NewLine}{Environment.NewLine}Fortfahren?", "Meldungen neu erzeugen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    StudentenRepository.KopiereMeldungen(sendung);
                    // OnDataChanged runs only after the copy returned normally; a No answer or an
                    // exception skips it.
                    OnDataChanged();
                }
            }
            catch (Exception e)
            {
                Trace.Fehler($"Fehler beim Erstellen aller Meldungen einer Sendung (SendungsId={sendung?.Id}): {e}");
                MessageBox.Show("Fehler: " + e.Message + ". Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.", "Meldungen neu erzeugen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
