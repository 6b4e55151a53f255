/*
 * Shows an error report built from a caller's message and an exception, then lets the user choose
 * between exiting and continuing through the dialog result.
 */
using System.Windows;

namespace EN13757SnifferWindows;

public partial class ErrorDialog : Window
{
    public static readonly DependencyProperty ReportProperty =
        DependencyProperty.Register(
            nameof(Report),
            typeof(string),
            typeof(ErrorDialog),
            new PropertyMetadata(""));

    public string Report { get => (string)GetValue(ReportProperty); set => SetValue(ReportProperty, value); }


    public ErrorDialog(Exception ex, string message, bool showStackTrace = false)
    {
        ArgumentNullException.ThrowIfNull(ex);
        InitializeComponent();
        DataContext = this;
        // Builds three lines: the message, the exception type and the exception message; for
        // example, "Load failed", then "Type: System.IO.IOException", then "Message: …".
        Report = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}\nType: {1}\nMessage: {2}", message, ex.GetType(), ex.Message);
        // The stack trace is added only when asked for and when the exception has one.
        if (showStackTrace && !string.IsNullOrEmpty(ex.StackTrace))
        {
            Report += string.Format(System.Globalization.CultureInfo.InvariantCulture, "\nStacktrace:\n{0}", ex.StackTrace);
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

}
