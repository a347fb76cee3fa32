using System.Windows.Controls;

namespace UI.Views
{
    /// <summary>
    /// Interaction logic for ViewInfo.xaml
    /// </summary>
    public partial class ViewInfo : UserControl
    {
        /// <summary>
        /// No code-behind logic; behaviour comes from the XAML and its bindings.
        /// </summary>
        public ViewInfo()
        {
            InitializeComponent();
        }
    }
}
