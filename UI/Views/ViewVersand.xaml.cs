using System.Windows.Controls;

namespace UI.Views;

/// <summary>
/// Interaction logic for ViewVersand.xaml
/// </summary>
public partial class ViewVersand : UserControl
{
	public ViewVersand()
	{
		// Loads the XAML markup; named controls are null before this call.
		InitializeComponent();
	}
}
