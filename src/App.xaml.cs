/*
 * Shows the message of any exception left unhandled on the UI dispatcher in an error box, then
 * marks it handled so the app keeps running.
 */
using System.Windows;

namespace GuiTestStudio;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show("Unerwarteter Fehler: " + args.Exception.Message,
                "GUI Test Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
    }
}
