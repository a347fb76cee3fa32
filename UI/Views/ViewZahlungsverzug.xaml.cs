/*
 * Code-behind that runs the DataContext's filter command on Enter in a text box, a checked box or
 * a new date. DataContext has to be a ViewModelBase, or the cast throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UI.ViewModels;

namespace UI.Views;

/// <summary>
/// Interaction logic for ViewZahlungsverzug.xaml
/// </summary>
public partial class ViewZahlungsverzug : UserControl
{
	public ViewZahlungsverzug()
	{
		InitializeComponent();
	}

	private void TextBox_KeyUp(object sender, KeyEventArgs e)
	{
		// Only Enter starts filtering; other keys pass without effect.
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
}
