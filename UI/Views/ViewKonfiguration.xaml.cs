/*
 * Configuration view whose buttons open other windows and whose combo box reports changes to the
 * view model. ViewTest opens without blocking, while the sequence-number and history windows open
 * with ShowDialog and block until they are closed.
 */
using System.Windows.Controls;
using System.Windows;
using UI.ViewModels;

namespace UI.Views
{
    /// <summary>
    /// Interaction logic for ViewKonfiguration.xaml
    /// </summary>
    public partial class ViewKonfiguration : UserControl
    {
        public ViewKonfiguration()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            new ViewTest().Show();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any change of selection marks the configuration as changed through the view model's
            // command, with no parameter.
            vm.CommandGeaendert.Execute(null);
        }

        private void EditDateifolgenummer_Click(object sender, RoutedEventArgs e)
        {
            new ViewDateifolgenummer().ShowDialog();
        }
        private void ButtonDateiverlauf_Click(object sender, RoutedEventArgs e)
        {
            new ViewDateiverlauf().ShowDialog();
        }


    }
}
