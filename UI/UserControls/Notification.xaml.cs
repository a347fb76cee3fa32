/*
 * A control exposing a count, Anzahl, and foreground and background brushes as dependency
 * properties for its XAML to bind; the code-behind does nothing beyond loading the markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UI.UserControls
{
	/// <summary>
	/// Interaction logic for Notification.xaml
	/// </summary>
	public partial class Notification : UserControl
	{
		public Notification()
		{
			InitializeComponent();
		}

		public int Anzahl
		{
			get => (int)GetValue(AnzahlProperty);
			set => SetValue(AnzahlProperty, value);
		}

		/// <summary>
		/// Registered with default 0, so an unset count reads as zero.
		/// </summary>
		public static readonly DependencyProperty AnzahlProperty =
		DependencyProperty.Register(nameof(Anzahl), typeof(int), typeof(Notification), new PropertyMetadata(0));

		public Brush ColorForeground
		{
			get => (Brush)GetValue(ColorForegroundProperty);
			set => SetValue(ColorForegroundProperty, value);
		}

		/// <summary>
		/// Both brushes default to null, so these properties supply no brush until a caller sets
		/// one.
		/// </summary>
		public static readonly DependencyProperty ColorForegroundProperty =
		DependencyProperty.Register(nameof(ColorForeground), typeof(Brush), typeof(Notification), new PropertyMetadata(null));

		public Brush ColorBackground
		{
			get => (Brush)GetValue(ColorBackgroundProperty);
			set => SetValue(ColorBackgroundProperty, value);
		}

		public static readonly DependencyProperty ColorBackgroundProperty =
		DependencyProperty.Register(nameof(ColorBackground), typeof(Brush), typeof(Notification), new PropertyMetadata(null));
	}
}
