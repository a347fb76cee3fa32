/*
 * A status bar control that takes a pagination manager and a busy flag as dependency properties;
 * the bar's own bindings point at the control itself.
 */
using System.Windows;
using System.Windows.Controls;
using UI.Services;

namespace UI.UserControls
{
	/// <summary>
	/// Interaction logic for PaginationBar.xaml
	/// </summary>
	public partial class PaginationBar : UserControl
	{
		public PaginationBar()
		{
			InitializeComponent();
			// Only StatusBar gets this control as DataContext, so the control's own DataContext
			// still comes from its parent.
			this.StatusBar.DataContext = this;
		}

		public IPaginationManager PaginationManager
		{
			get => (IPaginationManager)GetValue(PaginationManagerProperty);
			set => SetValue(PaginationManagerProperty, value);
		}

		public static readonly DependencyProperty PaginationManagerProperty =
			DependencyProperty.Register(nameof(PaginationManager), typeof(IPaginationManager), typeof(PaginationBar), new PropertyMetadata(null));

		public bool IsBusy
		{
			get => (bool)GetValue(IsBusyProperty);
			set => SetValue(IsBusyProperty, value);
		}

		public static readonly DependencyProperty IsBusyProperty =
			DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(PaginationBar), new PropertyMetadata(false));
	}
}
