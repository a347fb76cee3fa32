/*
 * Collects the choices for a start-of-studies report: the current student or all selected ones,
 * the semester start and the enrolment day. The constructor fills the option labels and preselects
 * both dates. The OK handler copies the controls into MeldeAuswahl, which the caller reads after
 * the dialog returns true.
 */
namespace UI.Views;
/// <summary>
/// Interaktionslogik für DialogBeginn.xaml
/// </summary>
public partial class DialogBeginn : Window
{
    public Norbemex.Smv.Crosscutting.Models.MeldeAuswahl MeldeAuswahl { get; set; } =
        new Norbemex.Smv.Crosscutting.Models.MeldeAuswahl();

    public DialogBeginn(EF.Student student, int anzahl, bool datumUebernehmen = false)
    {
        this.Owner = Application.Current.MainWindow;

        InitializeComponent();

        this.radioStudent.Content = "Aktueller Student: " + student.VorUndNachname;
        this.radioAlle.Content = $"Ausgewählte Studenten: {anzahl}";
        SetVorauswahl();

        // With only one selected student, the all-students option is disabled and the
        // current-student choice remains.
        if (anzahl == 1)
        {
            this.radioAlle.IsEnabled = false;
        }

        // The carry-over checkbox is shown and checked only on request; otherwise it keeps its
        // markup state, which OK still reads.
        if (datumUebernehmen)
        {
            this.checkboxUebernehmen.Visibility= Visibility.Visible;
            this.checkboxUebernehmen.IsChecked = true;
        }
    }

    /// <summary>
    /// The enrolment day defaults to today. The semester start becomes the next configured start
    /// not before today: the summer start while today is on or before it, else the winter start,
    /// and once both have passed, the summer start one year later. Failures are only logged.
    /// </summary>
    private void SetVorauswahl()
    {
        try
        {
            this.dateTagEinschreibung.SelectedDate = DateTime.Today;

            DateTime? semesterbeginn = null;

            if (DateTime.Today <= Settings.EditSettings.Standard.SemesterBeginnSommer)
            {
                semesterbeginn = Settings.EditSettings.Standard.SemesterBeginnSommer;
            }
            else if (DateTime.Today <= Settings.EditSettings.Standard.SemesterBeginnWinter)
            {
                semesterbeginn = Settings.EditSettings.Standard.SemesterBeginnWinter;
            }
            else
            {
                semesterbeginn = Settings.EditSettings.Standard.SemesterBeginnSommer.AddYears(1);
            }

            this.dateBeginnSemester.SelectedDate = semesterbeginn;
        }
        catch (Exception ex)
        {
            Norbemex.Smv.Trace.Fehler($"DialogBeginn: {ex}");
        }


    }

    private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Button_Ok_Click(object sender, RoutedEventArgs e)
    {
        // Both pickers must hold a date, otherwise the dialog stays open, so the .Value reads
        // below never meet null.
        if (this.dateBeginnSemester.SelectedDate == null ||
            this.dateTagEinschreibung.SelectedDate == null)
        {
            MessageBox.Show("Für beide Felder muss ein Datum ausgewählt werden.");
        }
        else
        {
            this.MeldeAuswahl.IstAlleAusgewaehlt = this.radioAlle.IsChecked.GetValueOrDefault();
            this.MeldeAuswahl.IstUebernehmenAusgewaehlt = this.checkboxUebernehmen.IsChecked.GetValueOrDefault();
            this.MeldeAuswahl.DatumSemester = this.dateBeginnSemester.SelectedDate.Value;
            this.MeldeAuswahl.DatumTag = this.dateTagEinschreibung.SelectedDate.Value;
            this.MeldeAuswahl.Grund = Norbemex.Smv.Crosscutting.Models.eMeldegrund.BeginnStudium;
            DialogResult = true;
        }
    }
}
