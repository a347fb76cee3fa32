/*
 * Runs the main window's start-up and keeps its selected tab in sync. The constructor initialises
 * SingletonVerarbeitung with Settings.Dakota and subscribes to TabItemChanged. OnLoaded first
 * shows the certificate-expiry notice. It then either offers a one-time import of existing data
 * into an empty database, or, depending on the settings, runs the status request or asks whether
 * to run it. SelectedTabIndex passes the tab index between the view and the other view models
 * through TabItemChanged.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using UI.Business;
using UI.Commands;
using UI.EF;
using UI.Services;
using UI.Views;

namespace UI.ViewModels;

public class MainViewModel : ViewModelBase
{
	#region Commands

	/// <summary>
	/// Expression-bodied, so each read of the property creates a new DelegateCommand.
	/// </summary>
	public ICommand CommandLoaded => new DelegateCommand(x => OnLoaded());

	public ICommand CommandKeyUp => new DelegateCommand(x => OnKeyUp(x));

	#endregion

	#region Properties

	private int selectedTabIndex;

	#endregion

	#region Constructor

	public MainViewModel()
	{
		SingletonVerarbeitung.Init(Settings.Dakota);
		TabItemChanged += OnTabItemChanged;
	}

	#endregion


	#region Funktionen

	private void OnKeyUp(object e)
	{
		KeyEventArgs k = e as KeyEventArgs;
		// Parameters that are not KeyEventArgs are ignored.
		if (k == null) return;

		// F1 => Hilfe
		if (k.Key == Key.F1)
		{
			// Any exception from opening the manual is swallowed, so a failed F1 leaves the window
			// running.
			try { Funktionen.StarteDatei(Konstanten.HANDBUCH); } catch { }
		}
	}

	private void OnLoaded()
	{
		Funktionen.ZertifikatAblaufNachricht();

		// The import hint only applies to an empty database. Once data exists, the flag is cleared
		// and saved for good, so the next check skips the import branch.
		if (Settings.EditSettings.ImportHinweisAnzeigen && !eSMVContext.IstLeer())
		{
			Settings.EditSettings.ImportHinweisAnzeigen = false;
			Settings.Save();
		}

		if (Settings.EditSettings.ImportHinweisAnzeigen)
		{
			DialogMessage dlg = new DialogMessage($"Wenn Sie bereits Daten im SMV-Verfahren gesendet oder empfangen haben, können Sie diese jetzt importieren.{Environment.NewLine}{Environment.NewLine}"+
					$"Wählen Sie dazu im nächsten Schritt ein Verzeichnis, das alle Daten (sowohl gesendet als auch empfangen) enthält. Die Daten können sich auch in Unterordnern befinden.{Environment.NewLine}{Environment.NewLine}Möchten Sie jetzt Daten importieren?", "Neue Daten importieren");
			bool? ergebnis = dlg.ShowDialog();
			// The don't-show-again choice is saved whatever the user answered.
			if (dlg.IstNichtMehrAnzeigen)
			{
				Settings.EditSettings.ImportHinweisAnzeigen = false;
				Settings.Save();
			}

			if (ergebnis == true)
			{
				// Import
				using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
				{
					if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						Norbemex.Smv.Trace.Info("Import beim Start");
						string dir = dialog.SelectedPath;
						DialogFortschritt fenster = new DialogFortschritt("Import", true);
						fenster.SetDoWorkMethod((worker, o) =>
						{
							DatenbankImport.Import(worker as BackgroundWorker, dir);
						});
						fenster.ShowDialog();

						// Only a run whose Fehler is null gets the success message; otherwise
						// nothing more is shown here.
						if (fenster.Fehler == null) MessageBox.Show("Daten wurden erfolgreich importiert.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
					}
				}
			}
			else
			{
				// Declining the import still offers a server data fetch.
				if (MessageBox.Show("Möchten Sie jetzt neue Daten vom Server abrufen?", "Datenabruf", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					Statusanfrage();
				}
			}
		}
		else
		{
			// The automatic status request on start takes precedence over the fetch question,
			// which is then not asked.
			if (Settings.EditSettings.IstStatusanfrageBeimStart)
			{
				Statusanfrage();
			}
			else if (Settings.EditSettings.DatenabrufHinweisAnzeigen)
			{
				// Abfragen, ob Daten abgerufen werden sollen
				var dlg = new DialogMessage("Möchten Sie jetzt neue Daten vom Server abrufen?", "Datenabruf");
				bool? ergebnis = dlg.ShowDialog();

				if (dlg.IstNichtMehrAnzeigen)
				{
					Settings.EditSettings.DatenabrufHinweisAnzeigen = false;
					Settings.Save();
					MessageBox.Show("Sie können im Menü 'Konfiguration' den Datenabruf manuell ausführen oder einstellen, dass der Datenabruf automatisch ausgeführt werden soll.", "Daten abrufen", MessageBoxButton.OK, MessageBoxImage.Information);
				}

				if (ergebnis == true)
				{
					Statusanfrage();
				}
			}
		}

		// Reached on every path, so OnDataChanged runs even when the user declined every dialog.
		OnDataChanged();
	}

	#endregion

	#region TabControl

	private void OnTabItemChanged(object sender, int index)
	{
		// Events raised by this instance itself are skipped. Only changes from other view models
		// reach the setter, which forwards them once more.
		if (sender == this) return;     // Bin ich schon fertig
		SelectedTabIndex = index;
	}

	/// <summary>
	/// Welcher Tab ist ausgewählt
	/// </summary>
	public int SelectedTabIndex
	{
		get { return selectedTabIndex; }
		set
		{
			// An das View senden
			selectedTabIndex = value;
			// The view is notified first, then the index is forwarded to the other view models.
			OnPropertyChanged(nameof(SelectedTabIndex));

			// An alle ViewModels weiterleiten
			OnTabItemChanged(value);
		}
	}
	#endregion
}
