/*
 * Shows a student and lets the note be edited; on closing, a changed note triggers a save prompt
 * whose answer sets DialogResult and NotizNeu.
 */
namespace UI.Views;
/// <summary>
/// Interaktionslogik für DialogStudent.xaml
/// </summary>
public partial class DialogStudent : Window
{
    private readonly string notiz;

    public string NotizNeu { get; private set; }

    public DialogStudent(EF.Student student)
    {
        this.Owner = Application.Current.MainWindow;

        InitializeComponent();
        // A missing note counts as empty, so an empty text box is not seen as an edit.
        notiz = student.Notiz ?? "";
        DataContext = student;
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (notiz != this.txtNotiz.Text)
        {
            // Cancel keeps the window open, Yes publishes the text as NotizNeu with true, and No
            // returns false; without a change nothing is set.
            var ergebnis = MessageBox.Show("Änderungen speichern?", "Ansicht Student", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (ergebnis == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            if (ergebnis == MessageBoxResult.Yes)
            {
                this.NotizNeu = this.txtNotiz.Text;
                this.DialogResult = true;
            }
            else
            {
                this.DialogResult = false;
            }

        }
    }
}
