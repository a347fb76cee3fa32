using Norbemex.Smv.Crosscutting.Models;
using Trace = Norbemex.Smv.Trace;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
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
/// Abstrakte Basisklasse für Ansicht eines Tabs.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    #region Member
    private List<Student>? studenten;
    private IEnumerable<Meldung>? meldungen;
    private Meldung? auswahlMeldung;
    private Student? auswahlStudent;
    private bool isBusy;
    private string filterText;
    private int count;
    private int countGefiltert;
    private bool istStatusanfrageBusy;
    private bool isBusyGetMeldungen = false;
    private bool istFehlerStudenten = false;
    private bool istFehlerMeldungen = false;
    #endregion // member

    #region Events
    /// <summary>
    /// Eigenschaft wurde geändert
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
        
    /// <summary>
    /// Daten haben sich geändert.
    /// </summary>
    public static event EventHandler? DataChanged;

    /// <summary>
    /// Auslesen des TabItems im MainWindow. Daten müssen neu geladen werden.
    /// </summary>
    public static event EventHandler<int>? TabItemChanged;

    /// <summary>
    /// Es wurde ein andere Student ausgewählt. Dieser soll im MainWindow aktiviert werden.
    /// </summary>
    public static event EventHandler<Student>? ShowStudentEvent;

    /// <summary>
    /// Neu laden
    /// </summary>
    public ICommand CommandReload
    {
        // Each read of a command property creates a new DelegateCommand, so bindings get a new
        // instance every time they read it.
        get => new DelegateCommand(async _ => { await ReloadAsync().ConfigureAwait(false); });
    }

    /// <summary>
    /// Meldungen neu laden
    /// </summary>
    public ICommand CommandReloadMeldungen
    {
        get => new DelegateCommand(_ =>
        {
            // Not awaited; SetMeldungenAsync starts its own background task and returns at once.
            SetMeldungenAsync();
        });
    }

    /// <summary>
    /// Filter setzen
    /// </summary>
    public ICommand CommandFilter
    {
        get => new DelegateCommand(async _ => { await ReloadAsync().ConfigureAwait(false); });
    }

    /// <summary>
    /// Zeige Student-Dialog
    /// </summary>
    public ICommand CommandStudentDetails
    {
        get => new DelegateCommand(x =>
        {
            ZeigeStudentDetails(x);
        });
    }

    /// <summary>
    /// Setze Kategorie
    /// </summary>
    public ICommand CommandKategorie
    {
        get => new DelegateCommand(x =>
        {
            SetzeKategorie(x);
        }, GetIsStudentSelected);
    }

    /// <summary>
    /// Zeige Fehlermeldung, wenn Fehler in Verarbeitung vorliegt
    /// </summary>
    public ICommand CommandFehlerDetails
    {
        get => new DelegateCommand(x =>
        {
            ZeigeFehler(x);
        });
    }

    /// <summary>
    /// Meldung Stornieren
    /// </summary>
    public ICommand CommandStornieren
    {
        get => new DelegateCommand(x =>
        {
            StorniereMeldung(x);
        });
    }

    /// <summary>
    /// Filter löschen
    /// </summary>
    public ICommand CommandFilterLoeschen
    {
        get => new DelegateCommand(x => ResetFilter(), IsNotBusy);
    }

    /// <summary>
    /// Als gelesen markieren
    /// </summary>
    public ICommand CommandGelesen
    {
        get => new DelegateCommand(_ =>
        {
            MarkiereAlsGelesen();
        }, () => GetIsStudentSelected() && IsNotBusy());
    }

    /// <summary>
    /// Student löschen
    /// </summary>
    public ICommand CommandLoeschenWiederherstellen
    {
        get => new DelegateCommand(_ =>
        {
            LoeschenWiederherstellen();
        }, () => GetIsStudentSelected() && IsNotBusy());
    }

    /// <summary>
    /// Daten manuell abrufen
    /// </summary>
    public ICommand CommandAbrufen
    {
        get => new DelegateCommand(_ =>
        {
            StatusanfrageManuell();
        }, () => !istStatusanfrageBusy && IsNotBusy());
    }
    #endregion // Events

    #region Properties
    /// <summary>
    /// Alle Studenten
    /// </summary>
    public List<Student>? Studenten
    {
        get => studenten;
        set { studenten = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Meldungen werden aus der Datenbank geladen
    /// </summary>
    public bool IsBusyGetMeldungen
    {
        get => isBusyGetMeldungen;
        set { isBusyGetMeldungen = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Meldungen zum ausgewählten Studenten
    /// </summary>
    public IEnumerable<Meldung>? Meldungen
    {
        get => meldungen;
        set { meldungen = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Selektierte Meldung im Meldungen
    /// </summary>
    public Meldung? AuswahlMeldung
    {
        get => auswahlMeldung;
        set
        {
            auswahlMeldung = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Anzahl gefilterte Studenten
    /// </summary>
    public int AnzahlGefiltert
    {
        get => countGefiltert;
        set { countGefiltert = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Anzahl Studenten
    /// </summary>
    public int Count
    {
        get => count;
        set { count = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Tab wird aktualisiert.
    /// </summary>
    public bool IsBusy
    {
        get => isBusy;
        set { isBusy = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Fehler beim Holen der Studenten
    /// </summary>
    public bool IstFehlerStudenten
    {
        get => istFehlerStudenten;
        set { istFehlerStudenten = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Fehler beim Holen der Meldungen
    /// </summary>
    public bool IstFehlerMeldungen
    {
        get => istFehlerMeldungen;
        set { istFehlerMeldungen = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Filtereigenschaften
    /// </summary>
    public Filter Filter { get; set; } = new Filter();
    #endregion // Properties

    #region public Methoden
    /// <summary>
    /// Base Constructor
    /// </summary>
    public ViewModelBase()
    {
        // Each instance subscribes to the static DataChanged, so one OnDataChanged call reloads
        // every tab. The returned task is discarded; ReloadAsync catches its own exceptions.
        DataChanged += (s, e) => ReloadAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Alle Informationen zu einem Studenten in Abhängigkeit des TabItems
    /// </summary>
    private void ZeigeStudentDetails(object x)
    {
        if (x is Student s)
        {
            Trace.Info("Zeige Studentdetails " + s.Id);
            DialogStudent dialogView = new(s);
            if (dialogView.ShowDialog() == true)
            {
                try
                {
                    // update Notiz
                    string? notizDatenbank = dialogView.NotizNeu;
                    // A blank or whitespace-only note is stored as null, not as an empty text.
                    if (string.IsNullOrWhiteSpace(notizDatenbank))
                    {
                        notizDatenbank = null;
                    }

                    StudentenRepository.UpdateNotiz(s, notizDatenbank);
                }
                catch (Exception ex)
                {
                    Trace.Fehler($"Fehler beim Speichern Studentdetails: {ex}");
                    MessageBox.Show("Fehler beim Speichern: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Zeige einen einzelnen Studenten. Funktion für das Anzeigen eines Studenten aus der Historie.
    /// </summary>
    protected void ZeigeStudent(object x)
    {
        if (x is Student s)
        {
            Trace.Info("Zeige Student " + s.Id);
            ShowStudentEvent?.Invoke(this, s);
        }
    }

    /// <summary>
    /// Setzt Filter zurück (gilt für alle Tabs)
    /// </summary>
    private void ResetFilter()
    {
        Trace.Info("Filter löschen");
        // Filter is changed in place, not replaced. PropertyChanged for Filter makes the bound
        // fields read the reset values, and it is raised before the started reload finishes.
        Filter.Reset();
        CommandFilter?.Execute(null);
        OnPropertyChanged(nameof(Filter));
    }

    private void SetzeKategorie(object x)
    {
        // A parameter that is not an eKategorie becomes null. The call then writes null as the
        // category unless the current category is already null.
        eKategorie? kat = x as eKategorie?;
        if (AuswahlStudent == null)
        {
            return;
        }

        eKategorie? kategorieAlt = AuswahlStudent.Kategorie;

        // Nothing is written when the category is unchanged.
        if (kategorieAlt == kat) // Kategorie wurde nicht geändert
        {
            return;
        }

        StudentenRepository.UpdateKategorie(AuswahlStudent, kat);
    }

    /// <summary>
    /// Zeigt das Fenster DialogFehler an
    /// </summary>
    private static void ZeigeFehler(object x)
    {
        // A MeldungHochschule is resolved through its Sendung to the processing result. A
        // SendungHochschule points to it directly, and any other type does nothing.
        if (x is MeldungHochschule meldung)  // MeldungHochschule
        {
            Trace.Info($"Zeige Fehler (Meldung.DatensatzId={meldung.DatensatzId}");

            Verarbeitungsergebnis? verarbeitungsergebnis = null;

            using (eSMVContext context = new())
            {
                SendungHochschule? sendung = context.SendungenHochschule.Find(meldung.SendungId);
                if (sendung != null)
                {
                    verarbeitungsergebnis = context.Verarbeitungsergebnisse.FirstOrDefault(x => x.Id.Equals(sendung.VerarbeitungsergebnisId));
                }
            }
            // The result is loaded before the context is disposed, so the dialog only gets data
            // that was already read.
            if (verarbeitungsergebnis != null)
            {
                // Fehler vorhanden, Fehlerdialog anzeigen
                DialogFehler df = new(verarbeitungsergebnis);
                df.ShowDialog();
            }
            else
            {
                Trace.Warnung($"Verarbeitungsergebnis zur Meldung {meldung.SendungId} nicht gefunden");
            }
        }
        else // SendungHochschule?
        {
            if (x is SendungHochschule sendung)
            {
                Trace.Info($"Zeige Fehler (Sendung.Id={sendung.Id}");

                Verarbeitungsergebnis? verarbeitungsergebnis = null;
                using (eSMVContext context = new())
                {
                    verarbeitungsergebnis = context.Verarbeitungsergebnisse.FirstOrDefault(x => x.Id.Equals(sendung.VerarbeitungsergebnisId));
                }
                if (verarbeitungsergebnis != null)
                {
                    // Fehler vorhanden, Fehlerdialog im Meldungsbereich anzeigen
                    DialogFehler df = new(verarbeitungsergebnis);
                    df.ShowDialog();
                }
                else
                {
                    Trace.Warnung($"Verarbeitungsergebnis zur Sendung {sendung.Id} nicht gefunden");
                }
            }
        }
    }

    /// <summary>
    /// Setze Ereignis
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Prüfung wurde abgeschlossen und die Datenbank wurde geändert, Daten neu anzeigen.
    /// </summary>
    protected void OnDataChanged()
    {
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Auslesen des TabItems im MainWindow. Daten müssen neu geladen werden.
    /// </summary>
    protected void OnTabItemChanged(int index)
    {
        TabItemChanged?.Invoke(this, index);
    }

    /// <summary>
    /// Selektierter Student im Studenten
    /// </summary>
    public Student? AuswahlStudent
    {
        get => auswahlStudent;
        set
        {
            auswahlStudent = value;
            OnPropertyChanged();
            // IsStudentSelected is derived from AuswahlStudent, so its change has to be raised
            // here for bindings and command states.
            OnPropertyChanged(nameof(IsStudentSelected));

            // Every change of selection, including to null, starts a notice load. For null,
            // GetMeldungen returns an empty array.
            SetMeldungenAsync();
        }
    }

    /// <summary>
    /// Meldungen zum Studenten holen
    /// </summary>
    protected void SetMeldungenAsync(Student? student = null)
    {
        // Task wird noch ausgeführt
        if (IsBusyGetMeldungen)
        {
            return;
        }

        // Task zum Datenbankabfrage
        Task.Run(() =>
        {
            string? studentMeldungId = null;
            try
            {
                IsBusyGetMeldungen = true;
                IstFehlerMeldungen = false;

                Student studentMeldung = student ?? AuswahlStudent!;
                Meldung[]? meldungen = null;

                // async Datenbankabfrage auf einen anderen Thread
                string? auswahlId;
                // Repeats the query until the selection read after it matches the student just
                // queried. A switch made while the query runs therefore never leaves the previous
                // student's notices on screen. Every pass reads AuswahlStudent afresh.
                do
                {
                    studentMeldung = AuswahlStudent!;
                    meldungen = GetMeldungen(studentMeldung);

                    // für den Fall das Benutzer den Studenten doch noch wechselt, bevor die Daten zurückkommen
                    studentMeldungId = studentMeldung?.Id;
                    auswahlId = AuswahlStudent?.Id;

                } while (studentMeldungId != auswahlId);

                Meldungen = meldungen;
            }
            catch (Exception e)
            {
                Trace.Fehler($"Meldungen zum Studenten {AuswahlStudent?.Id} konnten nicht geladen werden: {e}");
                // On failure the list becomes empty, not null, and the error flag tells the view
                // that loading failed.
                Meldungen = new List<Meldung>();
                IstFehlerMeldungen = true;
            }
            finally
            {
                IsBusyGetMeldungen = false;
            }

            // A selection made after the last comparison was turned away while busy; load it now.
            if (!IstFehlerMeldungen && AuswahlStudent?.Id != studentMeldungId)
                SetMeldungenAsync();
        });
    }

    /// <summary>
    /// Meldungen zum Studenten aus der Datenbank laden.
    /// </summary>
    /// <param name="student">Student</param>
    /// <returns>Alle Meldungen zu diesem Student</returns>
    private static Meldung[] GetMeldungen(Student student)
    {
        // A missing student gives an empty result instead of a query.
        if (student == null)
        {
            return Array.Empty<Meldung>();
        }

        using eSMVContext context = new();

        IQueryable<MeldungHochschule> meldungenHochschule =
            context.MeldungenHochschule
            .Where(x => x.StudentId != null && x.StudentId == student.Id)
            .Include(x => x.Kasse);

        IQueryable<MeldungKrankenkasse> meldungenKrankenkasse =
            context.MeldungenKrankenkassen
            .Where(x => x.StudentId != null && x.StudentId == student.Id)
            .Include(x => x.Kasse);

        // Any() runs both queries once. If neither table has a row for this student, the result is
        // an empty array and no rows are loaded.
        if (meldungenHochschule.Any() || meldungenKrankenkasse.Any())
        {
            // AsEnumerable<Meldung> moves the rest into memory, so the two differently typed
            // queries can be merged under their common base type. Each half runs as its own
            // no-tracking SQL query, and the sort happens in memory with the newest Zeitpunkt
            // first.
            return meldungenKrankenkasse
                .AsNoTracking()
                .AsEnumerable<Meldung>()
                .Concat(meldungenHochschule
                .AsNoTracking())
                .OrderByDescending(x => x.Zeitpunkt)
                .ToArray();
        }
        else
        {
            return Array.Empty<Meldung>();
        }
    }

    /// <summary>
    /// Lädt die Daten
    /// </summary>
    protected virtual void Reload()
    {
    }

    /// <summary>
    /// Lädt die Daten im Hintergrund
    /// </summary>
    protected virtual async Task ReloadAsync()
    {
        // Calls that arrive while a reload is running are dropped, not queued.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            IstFehlerStudenten = false;

            // The Id is captured before the reload because Reload may replace Studenten with new
            // objects. The selection is then found again by Id, not by reference.
            string? ausgewaehlteId = AuswahlStudent?.Id;

            // async Datenbankabfrage auf einen anderen Thread
            await Task.Run(Reload);

            // If the previously selected Id is gone after the reload, the old selection object
            // stays as it is. Reassigning AuswahlStudent also reloads its notices.
            if (Studenten != null && ausgewaehlteId != null)
            {
                Student? s = Studenten.Find(x => x.Id.Equals(ausgewaehlteId));
                if (s != null)
                {
                    AuswahlStudent = s; // Benutzeroberfläche wird geändert
                }
            }
        }
        catch (Exception ex)
        {
            Trace.Fehler($"Fehler Reload: {ex}");
            Studenten = new List<Student>();
            IstFehlerStudenten = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Tab wird gerade nicht aktualisiert
    /// </summary>
    protected bool IsNotBusy()
    {
        return !IsBusy;
    }

    /// <summary>
    /// Überprüft, ob der Tab nicht aktualisiert wird und Studenten vorhanden sind
    /// </summary>
    protected bool CanExecute()
    {
        // True only when not reloading and at least one student is loaded.
        return !IsBusy && Studenten?.Any() == true;
    }

    /// <summary>
    /// Gibt es einen selektierten Student.
    /// </summary>
    public bool IsStudentSelected
    {
        get => AuswahlStudent != null;
    }

    /// <summary>
    /// Funktion damit der CommandCanExecute IsStudentSelected erkennt
    /// </summary>
    public bool GetIsStudentSelected()
    {
        // Method form so it can be passed as the command's can-execute delegate.
        return IsStudentSelected;
    }

    /// <summary>
    /// Befinden sich in der TabPage Studenten
    /// </summary>
    public bool GetIsStudentenVorhanden()
    {
        return Studenten?.Any() == true;
    }

    /// <summary>
    /// Beschreibung der gefilterten Ansicht.
    /// </summary>
    public string FilterText
    {
        get => filterText; 
        private set
        {
            filterText = value;
            OnPropertyChanged();
        }
    }
    
    /// <summary>
    /// Filtertext setzen z.B. "gefiltert 20, max. 10 angezeigt"
    /// </summary>
    protected void SetFilterText()
    {
        List<string> texte = new();

        if (Filter.IstGefiltert)
        {
            texte.Add($"gefiltert {AnzahlGefiltert}");
        }

        // The cap compares against the filtered count when a filter is active, otherwise against
        // the total. For example, filtered with AnzahlGefiltert 20 and MaxDatensaetze 10, the text
        // is " (gefiltert 20, max. 10 angezeigt)". Unfiltered with Count 5, it is empty.
        if ((Filter.IstGefiltert && AnzahlGefiltert > Settings.ProgrammSettings.MaxDatensaetze) ||
            (!Filter.IstGefiltert && Count > Settings.ProgrammSettings.MaxDatensaetze))
        {
            texte.Add($"max. {Settings.ProgrammSettings.MaxDatensaetze} angezeigt");
        }


        if (texte.Count > 0)
        {
            // The leading space and parentheses let the text be appended directly to a heading.
            FilterText = $" ({string.Join(", ", texte)})";
        }
        else
        {
            FilterText = "";
        }
    }

    /// <summary>
    /// Immatrikulationsdialog aufrufen
    /// </summary>
    internal void Immatrikulieren(bool stornoErstellen = true)
    {
        try
        {
            if (Studenten == null || !Studenten.Any())
            {
                return;
            }

            // With no selection, the first student is chosen. Setting AuswahlStudent also starts
            // loading that student's notices.
            if (AuswahlStudent == null)
            {
                AuswahlStudent = Studenten.First();
            }

            DialogBeginn dialog = new(AuswahlStudent, AnzahlGefiltert, false);
            bool? ok = dialog.ShowDialog();
            if (ok == true)
            {
                List<Student> studentenGewaehlt;
                // "All selected" means every student in the currently loaded list, not only the
                // selected one.
                if (!dialog.MeldeAuswahl.IstAlleAusgewaehlt)
                {
                    studentenGewaehlt = new();
                    studentenGewaehlt.Add(AuswahlStudent!);
                }
                else
                {
                    studentenGewaehlt = Studenten;
                }

                StudentenRepository.ErstelleMeldung(dialog.MeldeAuswahl, studentenGewaehlt, stornoErstellen);
                OnDataChanged();
            }
        }
        catch (Exception ex)
        {
            Trace.Fehler($"Fehler beim Immatrikulieren: {ex}");
            MessageBox.Show("Fehler: " + ex.Message + ". Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.",
                "Immatrikulation", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Exmatrikulationsdialog aufrufen
    /// </summary>
    internal void Exmatrikulieren()
    {
        try
        {
            if (Studenten == null || !Studenten.Any())
            {
                return;
            }

            if (AuswahlStudent == null)
            {
                AuswahlStudent = Studenten.First();
            }

            DialogEnde dialog = new(AuswahlStudent, AnzahlGefiltert);
            bool? ok = dialog.ShowDialog();
            if (ok == true)
            {
                List<Student> studentenGewaehlt;
                if (!dialog.MeldeAuswahl.IstAlleAusgewaehlt)
                {
                    studentenGewaehlt = new();
                    studentenGewaehlt.Add(AuswahlStudent!);
                }
                else
                {
                    studentenGewaehlt = Studenten;
                }

                // Leaving notices are always created with a cancellation notice, unlike
                // Immatrikulieren, where the caller decides.
                StudentenRepository.ErstelleMeldung(dialog.MeldeAuswahl, studentenGewaehlt, true); // true <=> Stornomeldung soll immer erstellt werden
                OnDataChanged();
            }
        }
        catch (Exception ex)
        {
            Trace.Fehler($"Fehler beim Exmatrikulieren: {ex}");
            MessageBox.Show("Fehler: " + ex.Message + ". Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.",
                "Exmatrikulation", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    #region Stornierung

    /// <summary>
    /// Immatrikulationsmeldung stornieren.
    /// </summary>
    private void StorniereMeldung(object x)
    {
        if (x is not MeldungHochschule meldung)
        {
            return;
        }

        try
        {
            // Only notices with status VerarbeitungErfolg or Import can be cancelled. Any other status
            // returns without a message.
            if (meldung.Status == eStatus.VerarbeitungErfolg || meldung.Status == eStatus.Import)
            {
                if (MessageBox.Show("Diese Meldung wurde bereits versendet." + Environment.NewLine + "Jetzt stornieren?", "Meldung stornieren", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The cancellation is written first, then all tabs reload.
                    StudentenRepository.StorniereMeldung(meldung);
                    OnDataChanged();
                }
            }
        }
        catch (Exception ex)
        {
            Trace.Fehler($"Fehler beim Stornieren einer Meldung (DatensatzId={meldung?.DatensatzId}): {ex}");
            MessageBox.Show("Fehler: " + ex.Message + ". Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.",
                "Stornieren", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    #endregion

    /// <summary>
    /// Ausgewählten Student wiederherstellen oder löschen. 
    /// </summary>
    internal void LoeschenWiederherstellen()
    {
        try
        {
            if (!Studenten.Any())
            {
                return;
            }

            if (AuswahlStudent == null)
            {
                AuswahlStudent = Studenten.First();
            }

            // Student wiederherstellen
            if (AuswahlStudent.IstGeloescht)
            {
                if (MessageBox.Show($"Student '{AuswahlStudent.VorUndNachname}' wird wiederhergestellt.{Environment.NewLine}{Environment.NewLine}Fortfahren?",
                        "Studenten wiederherstellen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }

                StudentenRepository.WiederherstellenStudent(AuswahlStudent);
            }

            // Student löschen
            else
            {
                // Deletion is refused while the student has a notice with status Erstellt. Restoring
                // has no such check.
                if (NichtVersendeteMeldungenVorhanden(AuswahlStudent))
                {
                    MessageBox.Show($"Für den Studenten '{AuswahlStudent.VorUndNachname}' sind noch offene Meldungen unter 'Versand' vorhanden.{Environment.NewLine}{Environment.NewLine}Senden oder Löschen Sie die Meldungen, bevor Sie einen Studenten löschen.",
                            "Studenten löschen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (MessageBox.Show($"Student '{AuswahlStudent.VorUndNachname}' wird gelöscht.{Environment.NewLine}{Environment.NewLine}Fortfahren?",
                        "Studenten löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    return;
                }

                StudentenRepository.LoescheStudenten(AuswahlStudent);

            }

            // Reached only after a confirmed restore or delete; every No answer returns earlier.
            OnDataChanged();
        }
        catch (Exception ex)
        {
            Trace.Fehler($"Fehler beim Löschen/Wiederherstellen (StudentId={AuswahlStudent?.Id}): {ex}");
            MessageBox.Show("Fehler: " + ex.Message + ". Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.",
                "Löschen/Wiederherstellen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Prüfung, ob zum Student Meldungen mit Status OFFEN vorhanden sind (damit keine Meldungsinkonsistenz entsteht)
    /// </summary>
    private bool NichtVersendeteMeldungenVorhanden(Student student)
    {
        using eSMVContext context = new();

        // Only rows with status Erstellt count; rows without a StudentId are ignored.
        return context.MeldungenHochschule.Any(x => x.StudentId != null && x.StudentId == student.Id && x.Status == eStatus.Erstellt);
    }
    #endregion // public Methoden

    #region Statusanfrage protected
    /// <summary>
    /// Statusanfrage wurde im Menü aufgerufen.
    /// </summary>
    protected void StatusanfrageManuell()
    {
        Trace.Info("Statusanfrage manuell aufgerufen");
        Statusanfrage();
    }

    /// <summary>
    /// Start Datenabruf
    /// </summary>
    protected void Statusanfrage()
    {
        // Guards against a second fetch while one is running. The flag is reset in finally, so
        // early returns and exceptions release it too.
        if (istStatusanfrageBusy)
        {
            return;
        }

        try
        {
            istStatusanfrageBusy = true;

            // All three exchange directories must be empty before a fetch starts. The first
            // non-empty one stops the fetch, and only that directory is reported.
            if (!IstDakotaVerzeichnisLeer(Settings.Dakota.DirDaten))
            {
                return;
            }

            if (!IstDakotaVerzeichnisLeer(Settings.Dakota.DirExtra))
            {
                return;
            }

            if (!IstDakotaVerzeichnisLeer(Settings.Dakota.DirRückmeldungen))
            {
                return;
            }

            bool istNeueDaten = false;

            DialogFortschritt dialogView = new("Daten abrufen", istAbbrechenErlaubt: true);
            // The worker's result is kept only if the dialog ran to completion. A cancelled or
            // failed run leaves it false.
            dialogView.SetDoWorkMethod((worker, _) => istNeueDaten = Datenabruf.Statusanfrage(worker as BackgroundWorker));
            dialogView.ShowDialog();
            // The time of the last run is saved after the dialog closes, even when the fetch was
            // cancelled or failed.
            Settings.EditSettings.Datenabruf.LetzteAusfuehrung = DateTime.Now;
            Settings.Save();
            // The error is only logged here; the dialog holds it after closing.
            if (dialogView.Fehler != null)
            {
                Trace.Fehler(dialogView.Fehler.Message);
            }
            // Also reloads when the worker reported an error, not only when new data arrived.
            if (istNeueDaten || dialogView.Fehler != null)
            {
                OnDataChanged();
            }   
        }
        catch (Exception ex)
        {
            Trace.Fehler($"Fehler bei Statusanfrage: {ex}");
            MessageBox.Show("Fehler beim Datenabruf: " + ex.Message,
                "Datenabruf", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            istStatusanfrageBusy = false;
        }
    }

    /// <summary>
    /// Prüfung, ob ein Verzeichnis leer ist. Andernfalls erfolgt der Hinweis, dass die Daten verschoben werden müssen.
    /// </summary>
    /// <param name="dir">zu prüfendes Verzeichnis</param>
    /// <returns>Befinden sich im Verzeichnis Dateien</returns>
    private static bool IstDakotaVerzeichnisLeer(string dir)
    {
        if (!Funktionen.IstVerzeichnisLeer(dir))
        {
            if (MessageBox.Show($"Das Verzeichnis '{dir}' ist nicht leer.{Environment.NewLine}Verschieben Sie die Daten und versuchen Sie es erneut.{Environment.NewLine}{Environment.NewLine}Möchten Sie das Verzeichnis jetzt anzeigen?",
                "Verarbeitung nicht möglich", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Funktionen.StarteDatei(dir);
            }
            // Returns false whether the user chose to open the directory or not.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Meldung als gelesen markieren.
    /// </summary>
    protected void MarkiereAlsGelesen()
    {
        try
        {
            if (!Studenten.Any())
            {
                return;
            }

            if (AuswahlStudent == null)
            {
                AuswahlStudent = Studenten.First();
            }

            // Answering No leaves the notice unchanged.
            if (MessageBox.Show("Die Meldung wird als gelesen markiert und anschließend unter \"Alle Studenten\" angezeigt." + Environment.NewLine + Environment.NewLine + "Fortfahren?",
                "Als gelesen markieren", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                return;
            }

            // Only the selected student's latest notice is marked, not all of that student's
            // notices.
            StudentenRepository.MarkiereAlsBearbeitet(AuswahlStudent.LetzteMeldung);
            OnDataChanged();
        }
        catch (Exception ex)
        {
            Trace.Fehler($"Fehler bei als gelesen markieren: {ex}");
            MessageBox.Show("Fehler: " + ex.Message + ". Sollte der Fehler weiterhin auftreten, setzen Sie sich bitte mit dem Support in Verbindung.",
                "Als gelesen markieren", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    #endregion // Statusanfrage protected
}
