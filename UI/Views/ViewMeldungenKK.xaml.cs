/*
 * Code-behind that re-runs the DataContext's filter command whenever a filter control changes:
 * Enter in a text box, a checked box, a new date or a new status selection. DataContext must be a
 * ViewModelBase, or the cast throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UI.Services;
using UI.ViewModels;

namespace UI.Views;

/// <summary>
/// Interaction logic for ViewMeldungenKK.xaml
/// </summary>
public partial class ViewMeldungenKK : UserControl
{
	public ViewMeldungenKK()
	{
		InitializeComponent();
	}

	private void TextBox_KeyUp(object sender, KeyEventArgs e)
	{
		// Other keys are ignored, so typing does not filter on each keystroke.
		if (e.Key == Key.Enter)
		{
			((ViewModelBase)DataContext).CommandFilter.Execute(null);
		}
	}

	private void CheckBox_Checked(object sender, RoutedEventArgs e)
	{
		((ViewModelBase)DataContext).CommandFilter.Execute(null);
	}

	private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
	{
		((ViewModelBase)DataContext).CommandFilter.Execute(null);
	}

	private void comboStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		((ViewModelBase)DataContext).CommandFilter.Execute(null);
	}
}
