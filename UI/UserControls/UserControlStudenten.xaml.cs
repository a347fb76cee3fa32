/*
 * A student list view with filter inputs. Filter, Studenten, the selected student and Meldung, and
 * the delete command arrive as dependency properties. The Enter key in a text box, checking a box,
 * a date change and a combo change each run CommandFilter of the ViewModelBase in DataContext. The
 * Delete key in the grid runs CommandLoeschen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UI.Commands;
using UI.EF;
using UI.Models;
using UI.ViewModels;

namespace UI.UserControls																			   
{
	/// <summary>
	/// Interaction logic for UserControlStudenten.xaml
	/// </summary>
	public partial class UserControlStudenten : UserControl
	{
		public static readonly DependencyProperty FilterProperty =
			DependencyProperty.Register(nameof(Filter), typeof(Filter), typeof(UserControlStudenten), new PropertyMetadata(null));

		public static readonly DependencyProperty StudentenProperty =
			DependencyProperty.Register(nameof(Studenten), typeof(IEnumerable<Student>), typeof(UserControlStudenten), new PropertyMetadata(null));

		public static readonly DependencyProperty AuswahlStudentProperty =
			DependencyProperty.Register(nameof(AuswahlStudent), typeof(Student), typeof(UserControlStudenten), new PropertyMetadata(null));

		public static readonly DependencyProperty AuswahlMeldungProperty =
			DependencyProperty.Register(nameof(AuswahlMeldung), typeof(Meldung), typeof(UserControlStudenten), new PropertyMetadata(null));

		/// <summary>
		/// Typed as DelegateCommand rather than ICommand, so a bound command must be that class.
		/// </summary>
		public static readonly DependencyProperty CommandLoeschenProperty =
			DependencyProperty.Register(nameof(CommandLoeschen), typeof(DelegateCommand), typeof(UserControlStudenten), new PropertyMetadata(null));

		public UserControlStudenten()
		{
			InitializeComponent();
		}

		private void TextBox_KeyUp(object sender, KeyEventArgs e)
		{
			// Only Enter triggers filtering, so typing does not requery on each key; DataContext
			// must be a ViewModelBase, or the cast throws.
			if (e.Key == Key.Enter)
			{
				((ViewModelBase)this.DataContext).CommandFilter.Execute(null);
			}
		}

		private void datagrid_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				// The null check lets the grid work without a bound delete command; Delete then
				// does nothing.
				CommandLoeschen?.Execute(null);
			}
		}

		public Filter Filter
		{
			get => (Filter)GetValue(FilterProperty);
			set => SetValue(FilterProperty, value);
		}
		public IEnumerable<Student> Studenten
		{
			get => (IEnumerable<Student>)GetValue(StudentenProperty);
			set => SetValue(StudentenProperty, value);
		}

		public Student AuswahlStudent
		{
			get => (Student)GetValue(AuswahlStudentProperty);
			set => SetValue(AuswahlStudentProperty, value);
		}
		
		public Meldung AuswahlMeldung
		{
			get => (Meldung)GetValue(AuswahlMeldungProperty);
			set => SetValue(AuswahlMeldungProperty, value);
		}

		public DelegateCommand CommandLoeschen
		{
			get => (DelegateCommand)GetValue(CommandLoeschenProperty);
			set => SetValue(CommandLoeschenProperty, value);
		}

		/// <summary>
		/// Filtering runs as soon as the box is checked; this cast also needs a ViewModelBase
		/// DataContext.
		/// </summary>
		private void CheckBox_Checked(object sender, RoutedEventArgs e)
		{
			((ViewModelBase)this.DataContext).CommandFilter.Execute(null);
		}

		private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			((ViewModelBase)this.DataContext).CommandFilter.Execute(null);
		}

		private void comboFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			((ViewModelBase)this.DataContext).CommandFilter.Execute(null);
		}
	}
}
