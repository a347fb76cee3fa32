/*
 * Lists students from eSMVContext, filtered by Filter and by the deleted flag, and keeps the
 * counts of erroneous and open Meldungen. Reload builds the query, loads at most MaxDatensaetze
 * rows and refreshes all counters. ZeigeFehler and ZeigeOffeneMeldungen reset Filter to a single
 * status. OnShowStudent, reached through ShowStudentEvent, filters for one student, runs the
 * filter command and switches to tab 0 so that the first hit is selected.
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
using UI.Services;
using UI.Views;

namespace UI.ViewModels;

public class ViewModelAlleStudenten : ViewModelBase
{
	/// <summary>
	/// Anzahl Offene Meldungen
	/// </summary>
	private int anzahlOffeneMeldungen;

	/// <summary>
	/// Anzahl Meldungen mit Fehler
	/// </summary>
	private int anzahlFehler;

	/// <summary>
	/// Soll der erste eintrag ausgewählt werden, nachdem die Daten geladen wurden?
	/// </summary>
	private bool selectFirst;

	/// <summary>
	/// Sollen gelöschte Studenten angezeigt werden.
	/// </summary>
	private bool istGeloeschtAnzeigen;

	public ICommand CommandImmatrikulieren => new DelegateCommand(x => Immatrikulieren(true), CanExecute);

	public ICommand CommandExmatrikulieren => new DelegateCommand(x => Exmatrikulieren(), CanExecute);

	public ICommand CommandZeigeFehler => new DelegateCommand(x => ZeigeFehler());
	public ICommand CommandZeigeOffeneMeldungen => new DelegateCommand(x => ZeigeOffeneMeldungen());
	public ICommand CommandStudentErfassen => new DelegateCommand(x => ErfasseStudent());

	public ViewModelAlleStudenten()
	{
		ShowStudentEvent += OnShowStudent;
	}

	private void OnShowStudent(object? sender, Student e)
	{
		if (e == null) return;
		// A student with no Kvnr and no names gives no usable filter, so the current filter is
		// kept.
		if (e.Kvnr == null && e.Vorname == null && e.Nachname == null) return;
		Filter.Reset();
		// Kvnr wins: when it is present, the names are not used even if they are set.
		if (e.Kvnr != null)
		{
			Filter.Kvnr = e.Kvnr;
		}
		else
		{
			if (e.Vorname != null)
				Filter.Vorname = e.Vorname;
			if (e.Nachname != null)
				Filter.Nachname = e.Nachname;
		}

		OnPropertyChanged(nameof(Filter));
		// Clearing the selection and setting selectFirst makes the next Reload select the first
		// match.
		AuswahlStudent = null;
		// Set by OnShowStudent and cleared by the next Reload that finds at least one row, which
		// then selects that row.
		selectFirst = true;
		CommandFilter.Execute(null);
		OnTabItemChanged(0);
	}

	private void ZeigeFehler()
	{
		Filter.Reset();
		Filter.Status = eStatus.VerarbeitungFehler;
		OnPropertyChanged(nameof(Filter));
	}

	private void ZeigeOffeneMeldungen()
	{
		Filter.Reset();
		Filter.Status = eStatus.NeueMeldung;
		OnPropertyChanged(nameof(Filter));
	}

	/// <summary>
	/// Anzahl Offene Meldungen
	/// </summary>
	public int AnzahlOffeneMeldungen
	{
		get { return anzahlOffeneMeldungen; }
		set
		{
			anzahlOffeneMeldungen = value;
			OnPropertyChanged(nameof(AnzahlOffeneMeldungen));
		}
	}

	/// <summary>
	/// Anzahl Meldungen mit Fehler
	/// </summary>
	public int AnzahlFehler
	{
		get { return anzahlFehler; }
		set
		{
			anzahlFehler = value;
			OnPropertyChanged(nameof(AnzahlFehler));
		}
	}

	/// <summary>
	/// Sollen gelöschte Studenten angezeigt werden.
	/// </summary>
	public bool IstGeloeschtAnzeigen
	{
		get { return istGeloeschtAnzeigen; }
		set
		{
			istGeloeschtAnzeigen = value;
			OnPropertyChanged(nameof(IstGeloeschtAnzeigen));
		}
	}

	#region Funktionen

	/// <summary>
	/// Alle Studenten neu laden
	/// </summary>
	protected override void Reload()
	{
		using (eSMVContext context = new eSMVContext())
		{
			var query = StudentenRepository.GetFilter(Filter);

			IQueryable<Student> allStudenten = context.Students
				.Where(x => x.IstGeloescht == IstGeloeschtAnzeigen)
				.Where(query)
				.Include(x => x.Kasse);
			// AnzahlGefiltert counts all matches before the cap. For example, 1200 matches with
			// MaxDatensaetze 500 load 500 rows while showing 1200.
			AnzahlGefiltert = allStudenten.Count();

			Studenten = allStudenten.Take(Settings.ProgrammSettings.MaxDatensaetze).ToList();
			// Count is the total for the current deleted flag and ignores Filter.
			Count = context.Students.Count(x => x.IstGeloescht == IstGeloeschtAnzeigen);

			// While deleted students are shown, both counters are 0. Otherwise they count insured,
			// non-deleted students across the whole table, regardless of Filter.
			AnzahlFehler = IstGeloeschtAnzeigen ? 0 : context.Students.Count(x => x.IstVersichert && !x.IstGeloescht && x.Status == eStatus.VerarbeitungFehler);
			// Any status listed in STATUS_NEUEMELDUNG counts as open, not only NeueMeldung.
			AnzahlOffeneMeldungen = IstGeloeschtAnzeigen ? 0 : context.Students.Count(x => x.IstVersichert && !x.IstGeloescht && Konstanten.STATUS_NEUEMELDUNG.Contains(x.Status));

			SetFilterText();

			// selectFirst stays set when nothing matched, so a later Reload with results still
			// selects its first row.
			if (Studenten.Any() && selectFirst)
			{
				selectFirst = false;
				AuswahlStudent = Studenten[0];
			}
		}
	}

	private void ErfasseStudent()
	{
		try
		{
			DialogStudentErfassen dlg = new DialogStudentErfassen();
			// A dialog closed without true creates nothing and leaves the list as it is.
			if (dlg.ShowDialog() == true)
			{
				StudentenRepository.ErstelleStudent(dlg.Student);
				OnDataChanged();
			}
		}
		catch (Exception e)
		{
			Norbemex.Smv.Trace.Fehler($"Fehler beim Erfassen eines Studenten: {e}");
			MessageBox.Show($"Fehler: {e.Message}. Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.", "Student erfassen", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	#endregion
}
