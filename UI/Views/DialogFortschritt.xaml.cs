/*
 * Runs a caller-supplied job on a BackgroundWorker while showing its progress and messages. The
 * caller attaches the work with SetDoWorkMethod and optionally a completion handler, then shows
 * the window; Window_Loaded starts the worker. Reports whose user state is a Fortschritt drive the
 * main and sub bars, while other reports append text lines, red for percentage -1. The window
 * refuses to close until the job ends. It then closes itself unless an error, a cancel or
 * IstAutomatischSchliessen set to false keeps it open with an OK button.
 */
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Controls;
using UI.Models;

namespace UI.Views;
/// <summary>
/// Interaktionslogik für DialogFortschritt.xaml
/// </summary>
public partial class DialogFortschritt : Window
{
    /// <summary>
    /// When false, the dialog stays open after a successful run until OK is pressed.
    /// </summary>
    public bool IstAutomatischSchliessen = true;

    private bool istFehlerVorhanden = false;
    /// <summary>
    /// Set only right before Close, so OnClosing lets that call through and cancels every other
    /// close request.
    /// </summary>
    private bool isClosing = false;
    private readonly BackgroundWorker worker;

    public DialogFortschritt(string titel, bool istAbbrechenErlaubt = true)
    {
        this.Owner = Application.Current?.MainWindow;
        InitializeComponent();
        this.Title = titel;

        worker = new BackgroundWorker();
        worker.WorkerReportsProgress = true;
        worker.WorkerSupportsCancellation = true;
        worker.ProgressChanged += OnProgressChanged;
        // Registered before any caller handler, so this one runs first when the job completes.
        worker.RunWorkerCompleted += OnRunWorkerCompleted;

        if (!istAbbrechenErlaubt)
        {
            this.btnAbbrechen.IsEnabled = false;
        }
    }


    /// <summary>
    /// Schließen verhindern
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!isClosing)
        {
            e.Cancel = true;
        }
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        isClosing = true;
        Close();
    }

    private void Abbrechen_Click(object sender, RoutedEventArgs e)
    {
        // CancelAsync only sets CancellationPending, so the DoWork method must check it and stop;
        // Abgebrochen is set whether it does or not.
        worker.CancelAsync();
        this.btnAbbrechen.IsEnabled = false;

        Abgebrochen = true;
    }

    public Exception? Fehler { get; private set; }
    public bool Abgebrochen { get; private set; }


    public void SetDoWorkMethod(DoWorkEventHandler method)
    {
        worker.DoWork += method;
    }

    public void SetWorkerCompletedEvent(RunWorkerCompletedEventHandler method)
    {
        worker.RunWorkerCompleted += method;
    }

    private void OnRunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
        // Fehlerverarbeitung
        if (e.Error != null)
        {
            // An exception thrown in DoWork arrives here, is kept in Fehler and is listed as an
            // error line.
            Fehler = e.Error;
            AddError(e.Error.Message);
        }

        if (this.istFehlerVorhanden || Abgebrochen || !this.IstAutomatischSchliessen)  // wenn Fehler vorhanden dann Dialog schließen verhindern
        {
            this.btnOK.Visibility = Visibility.Visible;
            this.btnAbbrechen.Visibility = Visibility.Collapsed;
            this.progressBarEndlos.IsIndeterminate = false;
        }
        else          // wenn kein Fehler ist Dialog automatisch schließen
        {
            isClosing = true;
            Close();
        }
    }

    private void AddInfo(string txt)
    {
        TextBlock element = new TextBlock { Text = txt, TextWrapping = TextWrapping.Wrap };
        this.listBox.Items.Add(element);
        this.listBox.ScrollIntoView(element);
    }

    private void AddError(string txt)
    {
        this.istFehlerVorhanden = true;
        TextBlock text = new TextBlock { Text = txt, Foreground = Brushes.Red, TextWrapping = TextWrapping.Wrap };
        this.listBox.Items.Add(text);
        this.listBox.ScrollIntoView(text);
    }

    /// <summary>
    /// Clamps a reported value into the bar's range: 300 with a maximum of 250 gives 250, and -5
    /// with a minimum of 0 gives 0.
    /// </summary>
    private static double GetWert(double progressPercentage, double max, double min)
    {
        if (progressPercentage < min)
            return min;

        if (progressPercentage > max)
            return max;

        return progressPercentage;
    }

    private void OnProgressChanged(object? sender, ProgressChangedEventArgs e)
    {
        if (e.UserState == null)
        {
            return;
        }

        if (e.UserState is Fortschritt prog)
        {
            // An endless report shows the indeterminate bar and zeroes both bars; the next maximum
            // report hides that bar again.
            if (prog.IstEndlos)
            {
                this.progressBarEndlos.Visibility = Visibility.Visible;
                this.progressBarMain.Value = 0;
                this.progressBarSub.Value = 0;
                return;
            }



            // Here ProgressPercentage carries the new maximum: reporting 250 with IstMaximum and
            // IstMain makes 250 the main bar's end, so a later report of 125 fills it halfway.
            if (prog.IstMaximum)
            {
                this.progressBarEndlos.Visibility = Visibility.Collapsed;
                if (prog.IstMain)
                {
                    this.progressBarMain.Maximum = e.ProgressPercentage;
                }
                else
                {
                    this.progressBarSub.Maximum = e.ProgressPercentage;
                }

                return;
            }

            if (prog.IstMain)
            {
                this.progressBarMain.Value = GetWert(e.ProgressPercentage, this.progressBarMain.Maximum, this.progressBarMain.Minimum);
            }
            else
            {
                this.progressBarSub.Value = GetWert(e.ProgressPercentage, this.progressBarSub.Maximum, this.progressBarSub.Minimum);
            }

        }
        else
        {
            // For plain messages, a percentage of -1 marks an error, which also keeps the dialog
            // open at the end.
            if (e.ProgressPercentage == -1)
            {
                AddError(e.UserState.ToString());
            }
            else
            {
                AddInfo(e.UserState.ToString());
            }
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        this.worker.RunWorkerAsync();
    }
}
