/*
 * Messages view where Enter in a text box, a date change or a new status selection runs
 * CommandFilter. The DataContext is cast to ViewModelBase, so it must derive from that type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UI.ViewModels;

namespace UI.Views
{
    /// <summary>
    /// Interaktionslogik für ViewMeldungenHS.xaml
    /// </summary>
    public partial class ViewMeldungenHS : UserControl
    {
        public ViewMeldungenHS()
        {
            InitializeComponent();
        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Filtering starts only on Enter, not on each key typed.
            if (e.Key == Key.Enter)
            {
                ((ViewModelBase)this.DataContext).CommandFilter.Execute(null);
            }
        }

        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            ((ViewModelBase)this.DataContext).CommandFilter.Execute(null);
        }

        private void comboStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((ViewModelBase)this.DataContext).CommandFilter.Execute(null);
        }
    }
}
