// Stand-in for WPF's MessageBox (PresentationFramework), which runs only on Windows. It lets the
// program's classes that can show a message box run in the tests on Linux: the box is written to the
// console and answered with its default button, as a user pressing Enter would. The numeric values of
// the enums are WPF's, since the program's assembly holds them as numbers.
namespace System.Windows
{
    public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }

    public enum MessageBoxImage { None = 0, Error = 16, Question = 32, Warning = 48, Information = 64 }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine($"[{caption}] {messageBoxText}");
            return button is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK;
        }
    }
}
