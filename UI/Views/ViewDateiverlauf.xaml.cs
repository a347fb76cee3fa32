/*
 * Modal history window owned by the main window, whose only code closes it on cancel.
 */
using System.Windows;

namespace UI.Views
{
    /// <summary>
    /// Interaction logic for ViewDateiverlauf.xaml
    /// </summary>
    public partial class ViewDateiverlauf : Window
    {
        public ViewDateiverlauf()
        {
            InitializeComponent();

            this.Owner = Application.Current.MainWindow;
        }

        private void Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
