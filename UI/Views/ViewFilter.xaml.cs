/*
 * Filter user control with no code beyond loading its XAML.
 */
using System.Windows.Controls;

namespace UI.Views
{
    /// <summary>
    /// Interaktionslogik für ViewFilter.xaml
    /// </summary>
    public partial class ViewFilter : UserControl
    {
        public ViewFilter()
        {
            InitializeComponent();
        }
    }
}
