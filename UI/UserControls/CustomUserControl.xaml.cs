/*
 * A UserControl base adding an IsBusy dependency property, default false, that derived controls
 * and their bindings can set and read.
 */
using System.Windows;
using System.Windows.Controls;
using UI.ViewModels;

namespace UI.UserControls
{
	public class CustomUserControl : UserControl
	{
		public bool IsBusy
		{
			get => (bool)GetValue(IsBusyProperty);
			set => SetValue(IsBusyProperty, value);
		}

		public static readonly DependencyProperty IsBusyProperty =
			DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(CustomUserControl), new PropertyMetadata(false));
	}
}
