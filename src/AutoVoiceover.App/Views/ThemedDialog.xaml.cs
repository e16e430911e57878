using System.Linq;
using System.Windows;
using AutoVoiceover.App.Services;

namespace AutoVoiceover.App.Views;

/// <summary>
/// A yes/no dialog that looks like the rest of the app — the native MessageBox
/// shows whatever Windows colors it likes (black box on a dark theme). Always themed.
/// </summary>
public partial class ThemedDialog : Window
{
    private ThemedDialog(string message, string title, bool yesNo)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        YesButton.Visibility = NoButton.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
        OkButton.Visibility = yesNo ? Visibility.Collapsed : Visibility.Visible;
        var escape = yesNo ? NoButton : OkButton;
        // The safe button is both default and cancel, so Enter and Esc both answer No (or OK); a
        // stray Enter never confirms, and cancel closes with a false result.
        escape.IsDefault = escape.IsCancel = true;

        // Center it over whatever is in front — a confirmation asked from the
        // Settings window should open over Settings, not snap back to the main
        // window. The owner is picked here, before the dialog is loaded, so it
        // gets centered over the right window.
        var host = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow;
        // WPF throws if Owner is set to a window that has never been shown, so unloaded hosts fall
        // back to screen centering.
        if (host != null && host != this && host.IsLoaded)
        {
            Owner = host;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        AutoVoiceover.App.Services.ThemeService.Attach(this);
        Loaded += (_, _) => (yesNo ? NoButton : OkButton).Focus();
    }

    private void OnYes(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult also closes the dialog.
        DialogResult = true;
    }

    /// <summary>Ask a yes/no question styled like the rest of the app; returns true for "Yes".</summary>
    public static bool Confirm(string message, string title)
    {
        // ShowDialog returns a nullable bool; closing from the title bar counts as "no".
        var accepted = new ThemedDialog(message, title, true).ShowDialog() == true;
        AppLog.Write("dialog", $"confirm '{title}': {message} -> {(accepted ? "yes" : "no")}");
        return accepted;
    }

    /// <summary>Show a styled warning with an OK button.</summary>
    public static void Warn(string message, string title)
    {
        AppLog.Warn("dialog", $"shown '{title}': {message}");
        new ThemedDialog(message, title, false).ShowDialog();
    }
}
