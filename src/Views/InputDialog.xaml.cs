/*
 * Modal text prompt: Show sets the title and preset text, then returns the typed text on OK and
 * null otherwise.
 */
using System.Windows;

namespace GuiTestStudio.Views;

public partial class InputDialog : Window
{
    public InputDialog()
    {
        InitializeComponent();
        // Focusing the box and selecting the preset once the dialog has loaded lets typing replace
        // the preset at once.
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    public static string? Show(Window? owner, string title, string preset = "")
    {
        var dialog = new InputDialog { Title = "GUI Test Studio" };

        if (owner != null && owner.IsVisible)
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen; // kein Besitzer → zentriert (sonst oben links)
        dialog.TitleText.Text = title;
        dialog.ValueBox.Text = preset;
        // Topmost is set only when no visible owner can keep the dialog in front.
        dialog.Topmost = owner == null || !owner.IsVisible;

        return dialog.ShowDialog() == true ? dialog.ValueBox.Text : null;
    }
}
