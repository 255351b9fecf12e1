/*
 * Shows a remote support room code with the time left until it expires, and lets the user copy the
 * code or close the window. The time is set once in the constructor; UpdateRemaining is public so
 * the owner can refresh it.
 */
using System.Windows;

namespace Bratetor;

public partial class RemoteSupportWindow : Window
{
    private readonly string _room;

    public RemoteSupportWindow(string room, DateTimeOffset expiresAt)
    {
        _room = room;
        InitializeComponent();
        CodeText.Text = room;
        UpdateRemaining(expiresAt - DateTimeOffset.Now);
    }

    public void UpdateRemaining(TimeSpan remaining)
    {
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        // Negative values are clamped to zero above; hours come from TotalHours, so 26 h 5 min 3 s
        // shows as "26:05:03".
        RemainingText.Text = $"{(int)remaining.TotalHours:D2}:{remaining.Minutes:D2}:{remaining.Seconds:D2}";
    }


    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_room);
        NoticeDialog.Show(
            "원격지원 번호를 복사했습니다.",
            "원격지원",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void EndSupport_Click(object sender, RoutedEventArgs e) => Close();
}
