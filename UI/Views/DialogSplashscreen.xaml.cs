namespace UI.Views;
/// <summary>
/// Interaktionslogik für DialogSplashscreen.xaml
/// </summary>
public partial class DialogSplashscreen : Window
{
    /// <summary>
    /// Unlike the other dialogs, no Owner is set; the XAML centres it on screen.
    /// </summary>
    public DialogSplashscreen()
    {
        InitializeComponent();
    }
}
