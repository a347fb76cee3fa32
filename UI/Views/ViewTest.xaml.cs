using System.Windows;

namespace UI.Views;

/// <summary>
/// Interaction logic for ViewTest.xaml
/// </summary>
public partial class ViewTest : Window
{
	public ViewTest()
	{
		// Loads the XAML markup; named controls are null before this call.
		InitializeComponent();
	}
}
