/*
 * Modal window, owned by the main window, for editing numbers in a grid. It closes itself when the
 * view model raises its Close event, or when the user cancels. Cell edits are kept only when the
 * text parses as a long.
 */
using System.Windows;
using System.Windows.Controls;
using UI.ViewModels;

namespace UI.Views
{
    /// <summary>
    /// Interaction logic for ViewDateifolgenummer.xaml
    /// </summary>
    public partial class ViewDateifolgenummer : Window
    {
        public ViewDateifolgenummer()
        {
            this.Owner = Application.Current.MainWindow;
            InitializeComponent();
            // Subscribing after InitializeComponent is needed because context is created by the
            // XAML content.
            context.Close += Context_Close;
        }

        private void Context_Close(object sender, System.EventArgs e)
        {
            Close();
        }

        private void Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Rejects text such as 12a or an empty cell, which keeps the cell in edit mode. A sign
            // is allowed, so -5 is accepted. Editors that are not a TextBox are never checked.
            if (e.EditingElement is TextBox textbox && long.TryParse(textbox.Text, out _) == false)
            {
                e.Cancel = true;
            }
        }
    }
}
