/*
 * Help window that closes from its button or from the Escape key.
 */
using System.Windows;
using System.Windows.Input;

namespace GuiTestStudio.Views;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        // The tunneling preview event catches Escape before focused child controls can handle it.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
