/*
 * Collects the choices for an end-of-studies report: current or all selected students, the
 * semester end and the exmatriculation day. Both dates are preselected from the configured
 * semester ends. While IsLocked is true, the exmatriculation day follows every change of the
 * semester end. Clicking the image toggles the lock and notifies bindings through PropertyChanged.
 * OK copies the controls into MeldeAuswahl for the caller.
 */
using System.ComponentModel;

namespace UI.Views;
/// <summary>
/// Interaktionslogik für DialogEnde.xaml
/// </summary>
public partial class DialogEnde : Window, INotifyPropertyChanged
{
    public Norbemex.Smv.Crosscutting.Models.MeldeAuswahl MeldeAuswahl { get; set; } = new Norbemex.Smv.Crosscutting.Models.MeldeAuswahl();
    public event PropertyChangedEventHandler? PropertyChanged;

    public DialogEnde(EF.Student student, int anzahl)
    {
        this.Owner = Application.Current.MainWindow;
        InitializeComponent();
        // This runs while IsLocked is still false, which is why SetVorauswahl writes the date into
        // both pickers itself.
        SetVorauswahl();
        // Set before the data context, since setting it raises no change notification.
        IsLocked = true;
        DataContext = this;

        this.radioStudent.Content = "Aktueller Student: " + student.VorUndNachname;
        this.radioAlle.Content = $"Ausgewählte Studenten: {anzahl}";

        if (anzahl == 1)
        {
            this.radioAlle.IsEnabled = false;
        }
    }


    /// <summary>
    /// Picks the next configured semester end not before today: the winter end first, then the
    /// summer end, and once both have passed, the winter end one year later. Failures are only
    /// logged.
    /// </summary>
    private void SetVorauswahl()
    {
        try
        {
            DateTime? semesterende = null;

            if (DateTime.Today <= Settings.EditSettings.Standard.SemesterEndeWinter)
            {
                semesterende = Settings.EditSettings.Standard.SemesterEndeWinter;
            }
            else if (DateTime.Today <= Settings.EditSettings.Standard.SemesterEndeSommer)
            {
                semesterende = Settings.EditSettings.Standard.SemesterEndeSommer;
            }
            else
            {
                semesterende = Settings.EditSettings.Standard.SemesterEndeWinter.AddYears(1);
            }

            this.dateEndeSemester.SelectedDate = semesterende;
            this.dateTagExmatrikulation.SelectedDate = semesterende;
        }
        catch (Exception ex)
        {
            Norbemex.Smv.Trace.Fehler($"DialogEnde: {ex}");
        }
    }

    private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Button_Ok_Click(object sender, RoutedEventArgs e)
    {
        if (this.dateEndeSemester.SelectedDate == null ||
            this.dateTagExmatrikulation.SelectedDate == null)
        {
            MessageBox.Show("Für beide Felder muss ein Datum ausgewählt werden.");
            return;
        }

        // IstUebernehmenAusgewaehlt is not set here and keeps its initial value.
        this.MeldeAuswahl.IstAlleAusgewaehlt = this.radioAlle.IsChecked.GetValueOrDefault();
        this.MeldeAuswahl.DatumSemester = this.dateEndeSemester.SelectedDate.Value;
        this.MeldeAuswahl.DatumTag = this.dateTagExmatrikulation.SelectedDate.Value;
        this.MeldeAuswahl.Grund = Norbemex.Smv.Crosscutting.Models.eMeldegrund.EndeStudium;
        DialogResult = true;
    }

    public bool IsLocked { get; set; }

    private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The auto-property raises no notification itself, so this call lets bindings on IsLocked
        // refresh.
        this.IsLocked = !this.IsLocked;
        this.OnPropertyChanged(nameof(IsLocked));

        // Re-locking copies the semester end over any day entered while unlocked, restoring the
        // equality the lock keeps.
        if (this.IsLocked)
        {
            this.dateTagExmatrikulation.SelectedDate = this.dateEndeSemester.SelectedDate;
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        if (this.PropertyChanged != null)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    private void dateEndeSemester_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // While locked, every change of the semester end, including clearing it to null, is
        // mirrored into the exmatriculation day.
        if (this.IsLocked)
        {
            this.dateTagExmatrikulation.SelectedDate = this.dateEndeSemester.SelectedDate;
        }
    }

}
