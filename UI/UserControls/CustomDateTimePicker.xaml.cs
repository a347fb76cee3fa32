/*
 * A user control wrapping a Windows Forms DateTimePicker that exposes the chosen time as the Value
 * dependency property and runs Command after each real change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UI.UserControls
{
	/// <summary>
	/// Interaction logic for CustomDateTimePicker.xaml
	/// </summary>
	public partial class CustomDateTimePicker : UserControl
	{
		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register(nameof(Value), typeof(DateTime), typeof(CustomDateTimePicker), new PropertyMetadata(default(DateTime)));

		public static readonly DependencyProperty CommandProperty =
			DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(CustomDateTimePicker), new PropertyMetadata(null));

		public CustomDateTimePicker()
		{
			InitializeComponent();
			// Bindings inside Host resolve against this control, not against the outer
			// DataContext.
			this.Host.DataContext = this;
		}

		public DateTime Value
		{
			get => (DateTime)GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		public ICommand Command
		{
			get => (ICommand)GetValue(CommandProperty);
			set => SetValue(CommandProperty, value);
		}

		private void DateTimePicker_OnValueChanged(object sender, EventArgs e)
		{
			DateTime dt = (sender as System.Windows.Forms.DateTimePicker).Value;
			// An unchanged time is ignored, so Command does not run needlessly; a new time goes to
			// the attached DateTimeProperty on Host rather than straight to Value.
			if (this.Value != dt)
			{
				UI.AttachedProperties.Attached.SetDateTimeProperty(this.Host, dt);
				Command?.Execute(null);
			}
		}
	}
}
