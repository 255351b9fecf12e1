/*
 * Shows a modal about dialog that displays the supplied version text and closes from its button.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bratetor;

public partial class AboutWindow : Window
{
    public AboutWindow(string version)
    {
        InitializeComponent();
        VersionText.Text = version;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
