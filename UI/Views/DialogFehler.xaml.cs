/*
 * Shows a processing result together with the data file it belongs to. The constructor binds the
 * result and looks up the matching sending in the database. That sending's procedure, version and
 * transfer number are joined into one string and used as a file-name pattern, searched recursively
 * under the data directory. The newest match is shown with its full path as tooltip, the file link
 * opens its folder, and the support link starts a mail.
 */
using System.IO;
using System.Linq;
using UI.EF;

namespace UI.Views;
/// <summary>
/// Interaktionslogik für DialogFehler.xaml
/// </summary>
public partial class DialogFehler : Window
{
    public DialogFehler(Verarbeitungsergebnis ergebnis)
    {
        this.Owner = Application.Current.MainWindow;
        InitializeComponent();

        DataContext = ergebnis;

        FindeDatei(ergebnis);
    }

    private void FindeDatei(Verarbeitungsergebnis ergebnis)
    {
        try
        {
            using (var context = new eSMVContext())
            {
                // Only the first sending with this result id is used; without one, the file and
                // DAV fields stay unchanged.
                var sendung = context.SendungenHochschule.FirstOrDefault(x => x.VerarbeitungsergebnisId == ergebnis.Id);

                if (sendung == null)
                {
                    return;
                }

                var filter = sendung.Verfahren + sendung.Version + sendung.Transfernummer;

                DirectoryInfo folder = new DirectoryInfo(Settings.ProgrammSettings.Datenverzeichnis);
                // Matches in directories whose path contains the fixed marker text are skipped,
                // and of the rest the one created last wins.
                FileInfo? newestFile = folder.GetFiles(filter ?? "", SearchOption.AllDirectories)
                                            .Where(x => x.DirectoryName != null && !x.DirectoryName.Contains("eXTra"))
                                            .OrderByDescending(x => x.CreationTime)
                                            .FirstOrDefault();

                if(newestFile == null)
                {
                   return; 
                }


                this.txtDatei.Text = newestFile.Name;
                this.txtDatei.ToolTip = newestFile.FullName;
                // The DAV value is shown only when a file was found, since both returns above skip
                // this line.
                this.txtDav.Text = sendung.Dav;
            }
        }
        catch (Exception ex) 
        {
            // Any failure, such as a missing data directory, is only logged and the dialog stays
            // usable.
            Norbemex.Smv.Trace.Fehler($"Fehler beim Ermitteln der fehlerhaften Datei: {ex}");
        }
    }

    private void Hyperlink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The tooltip carries the full path set by FindeDatei, and the folder is opened only
            // while that file still exists.
            if (this.txtDatei.ToolTip != null && File.Exists(this.txtDatei.ToolTip.ToString()))
            {
                Services.Funktionen.StarteDatei(Path.GetDirectoryName(this.txtDatei.ToolTip.ToString()));
            }
        }
        catch (Exception ex)
        {
            Norbemex.Smv.Trace.Fehler($"Hyperlink Datei: {ex}");
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            Services.Funktionen.SendMail();
        }
        catch (Exception ex)
        {
            Norbemex.Smv.Trace.Fehler($"Hyperlink Support: {ex}");
        }
    }
}
