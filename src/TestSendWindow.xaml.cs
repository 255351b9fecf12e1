using System.Windows;
using System.Windows.Threading;

namespace Bratetor;

/// <summary>
/// Counts down to a queued one-time send and lets the user cancel it until the time comes.
/// </summary>
public partial class TestSendWindow : Window
{
    private readonly DateTime _sentAt;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public TestSendWindow(DateTime sentAt, string chatRoom)
    {
        InitializeComponent();
        _sentAt = sentAt;
        ChatRoomText.Text = RoomList.Summary(chatRoom);
        ChatRoomText.ToolTip = RoomList.ToInput(chatRoom);
        _timer.Tick += (_, _) => UpdateCountdown();
        Closed += (_, _) => _timer.Stop();
        UpdateCountdown();
        _timer.Start();
    }

    /// <summary>
    /// True when the user cancelled before the send time; the caller then removes the send.
    /// </summary>
    public bool IsCancelled { get; private set; }

    private void UpdateCountdown()
    {
        var remaining = _sentAt - DateTime.Now;
        if (remaining > TimeSpan.Zero)
        {
            CountdownText.Text = $"{Math.Ceiling(remaining.TotalSeconds):0}초 뒤 발송합니다.";
            return;
        }
        // Once the helper may have picked the send up, cancelling could no longer stop it.
        _timer.Stop();
        CountdownText.Text = "발송을 시작했습니다. 결과는 발송 이력에서 확인하세요.";
        CancelSendButton.IsEnabled = false;
    }

    private void CancelSend_Click(object sender, RoutedEventArgs e)
    {
        if (_sentAt <= DateTime.Now) return;
        IsCancelled = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
