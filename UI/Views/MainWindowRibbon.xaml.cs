/*
 * Main ribbon window code-behind that hands key-up and first-render events to commands on the
 * context view model and stops the ribbon's context menu from opening.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using UI.ViewModels;
using System.Windows.Input;

namespace UI.Views
{
    /// <summary>
    /// Interaktionslogik für MainWindowRibbon.xaml
    /// </summary>
    public partial class MainWindowRibbon : Window
    {
        public MainWindowRibbon()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Looking up the resource forces it to be created when the window loads rather than at
            // first use; the value itself is discarded.
            _ = Resources["ViewKonfiguration"];
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Passes the raw KeyEventArgs to the command, which decides what each key does.
            this.context.CommandKeyUp.Execute(e);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Runs after the window's content is first rendered, and passes no parameter.
            this.context.CommandLoaded.Execute(null);
        }

        private void Ribbon_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // damit das ContextMenu der MenueButtons nicht angezeigt wird.
            e.Handled = true;
        }



    }
}
