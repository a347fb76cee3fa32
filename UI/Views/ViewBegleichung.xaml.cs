/*
 * Settlement view where pressing Enter in a text box, checking a checkbox or changing a date runs
 * CommandFilter. The handlers cast the DataContext to ViewModelBase, so it must derive from that
 * type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UI.ViewModels;

namespace UI.Views
{
    /// <summary>
    /// Interaction logic for ViewBegleichung.xaml
    /// </summary>
    public partial class ViewBegleichung : UserControl
    {
        public ViewBegleichung()
        {
            InitializeComponent();
        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Other keys are ignored, so filtering waits until the user confirms with Enter.
            if (e.Key == Key.Enter)
            {
                ((ViewModelBase)this.DataContext).CommandFilter.Execute(null);
            }
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ((ViewModelBase)this.DataContext).CommandFilter.Execute(null);
        }

        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            ((ViewModelBase)this.DataContext).CommandFilter.Execute(null);
        }
    }
}
