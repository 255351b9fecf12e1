/*
 * Warning dialog about a reservation while auto-send is off; every button closes it with a true
 * result, and callers tell the choice apart by the two flags.
 */
using System.Windows;

namespace Bratetor;

public partial class AutoSendOffWarningWindow : Window
{
    public AutoSendOffWarningWindow(DateTime scheduledAt, string chatRoom)
    {
        InitializeComponent();
        ReservationInfoText.Text = $"{scheduledAt:yyyy년 MM월 dd일 HH:mm} · 채팅방: {chatRoom}";
    }

    public bool SuppressForToday { get; private set; }
    public bool EnableAutoSendNow { get; private set; }

    private void SuppressToday_Click(object sender, RoutedEventArgs e)
    {
        SuppressForToday = true;
        DialogResult = true;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // A plain acknowledgement, so both flags stay false.
        DialogResult = true;
    }

    private void EnableAutoSend_Click(object sender, RoutedEventArgs e)
    {
        EnableAutoSendNow = true;
        DialogResult = true;
    }
}
