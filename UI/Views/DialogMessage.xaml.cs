/*
 * Asks a yes/no question next to the system question icon and returns the answer as DialogResult.
 */
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UI.Views
{
    /// <summary>
    /// Interaktionslogik für DialogMessage.xaml
    /// </summary>
    public partial class DialogMessage : Window
    {
        public DialogMessage(string text, string titel)
        {
            this.Owner = Application.Current.MainWindow;
            // The window is its own data context, so bindings in the markup resolve against its
            // properties.
            DataContext = this;

            InitializeComponent();
            txtMessage.Text = text;
            txtImage.Source = GetBitmap();

            Title = titel;
        }

        private static BitmapSource GetBitmap()
        {
            // Converts the handle of the system question icon into a WPF bitmap; the empty
            // rectangle takes the whole icon.
            return Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Question.Handle,
                                                               System.Windows.Int32Rect.Empty,
                                                               BitmapSizeOptions.FromEmptyOptions());
        }

        private void ButtonJa_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void ButtonNein_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        public bool IstNichtMehrAnzeigen { get; set; }


    }
}
