/*
 * Holds the view models for scheduled and past sends, a modal notice dialog that stands in for
 * MessageBox, and the two password-reset windows. ScheduleItem and SendHistoryItem compute all
 * derived values once, from constructor arguments, and expose them as read-only properties.
 * NoticeDialog.Show overloads all route into one method, which picks an owner, shows a
 * NoticeDialogWindow modally and returns the Result that window's button handlers set. The reset
 * windows check input locally, call AuthService, show errors inline and confirm success through
 * NoticeDialog before closing with DialogResult true.
 */
using Bratetor.Services;
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Bratetor;

/// <summary>WPF UI에서 렌더링하는 예약 항목입니다.</summary>
public sealed class ScheduleItem
{
    /// <summary>
    /// Every derived field is computed here and never recomputed, because the properties are
    /// get-only. TextCount comes from descriptionState: a parsable integer is used as is, the exact
    /// text 없음 gives 0, and any other text gives 1. For example, "3" gives 3, "없음" gives 0 and "있음"
    /// gives 1. Room count, room summary and signatures come from the RoomList and ScheduleKey
    /// helpers applied to the raw chatRoom string.
    /// </summary>
    public ScheduleItem(
        DateTime when,
        string folder,
        string title,
        string chatRoom,
        string sequenceGroup,
        string coverState,
        int imageCount,
        string descriptionState,
        string status,
        bool isHistory,
        DateTime? resultAt,
        int sequenceOrder = 0,
        string? resultDetail = null)
    {
        When = when;
        Folder = folder;
        Title = title;
        ChatRoom = chatRoom;
        SequenceGroup = sequenceGroup;
        SequenceOrder = sequenceOrder;
        CoverState = coverState;
        ImageCount = imageCount;
        DescriptionState = descriptionState;
        Status = status;
        IsHistory = isHistory;
        // A missing result time falls back to the scheduled time, so ResultAt always has a value.
        ResultAt = resultAt ?? when;
        TextCount = int.TryParse(descriptionState, out var n)
            ? n
            : descriptionState == "없음" ? 0 : 1;
        RoomCount = RoomList.Count(chatRoom);
        RoomSummary = RoomList.Summary(chatRoom);
        Signatures = ScheduleKey.ForEachRoom(when, folder, chatRoom);
        ResultDetail = resultDetail;
    }

    public DateTime When { get; }
    public string Folder { get; }
    public string Title { get; }
    public string ChatRoom { get; }
    public string SequenceGroup { get; }
    public int SequenceOrder { get; }
    public string CoverState { get; }
    public int ImageCount { get; }
    public string DescriptionState { get; }
    public string Status { get; }
    public bool IsHistory { get; }
    public DateTime ResultAt { get; }
    public string DisplayTime => When.ToString("MM-dd HH:mm");
    /// <summary>
    /// A group that is empty or only whitespace counts as not sequential, so SequenceLabel is blank
    /// for it.
    /// </summary>
    public bool IsSequential => !string.IsNullOrWhiteSpace(SequenceGroup);
    public string SequenceLabel => IsSequential ? "연속" : "";
    /// <summary>
    /// TextCount is the constructor-derived number, not the raw DescriptionState text.
    /// </summary>
    public string ContentSummary => $"이미지 {ImageCount}장 · 텍스트 {TextCount}개";
    public int TextCount { get; }
    public int RoomCount { get; }
    public string RoomSummary { get; }
    public List<string> Signatures { get; }
    public string? ResultDetail { get; }
}

/// <summary>완료·성공·실패 목록에 표시하는 과거 발송 기록입니다.</summary>
public sealed class SendHistoryItem
{
    public SendHistoryItem(DateTime resultAt, string result, DateTime scheduledAt, string folder, string chatRoom, string detail)
    {
        ResultAt = resultAt;
        Result = result;
        ScheduledAt = scheduledAt;
        Folder = folder;
        ChatRoom = chatRoom;
        Detail = detail;
    }

    public DateTime ResultAt { get; }
    public string Result { get; }
    public DateTime ScheduledAt { get; }
    public string Folder { get; }
    public string ChatRoom { get; }
    public string Detail { get; }
    /// <summary>
    /// The key joins the scheduled time to the second, the folder and the room. The folder is
    /// lowercased after trailing slashes and backslashes are cut, and the room is trimmed and
    /// lowercased. So "C:\Posts\" and "c:\posts" with the same room and time give the same key.
    /// </summary>
    public string Signature => $"{ScheduledAt:yyyyMMddHHmmss}|{Folder.TrimEnd('\\', '/').ToLowerInvariant()}|{ChatRoom.Trim().ToLowerInvariant()}";
    public string DisplayStatus => $"{Result} ({ResultAt:MM-dd HH:mm})";
}

/// <summary>Windows 시스템 MessageBox 대신 사용하는 내부 브랜드 알림창입니다.</summary>
public static class NoticeDialog
{
    public static MessageBoxResult Show(string message)
        => Show(null, message, "공지비서", MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string message, string caption)
        => Show(null, message, caption, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string message, string caption, MessageBoxButton button)
        => Show(null, message, caption, button, MessageBoxImage.None);

    public static MessageBoxResult Show(string message, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        => Show(null, message, caption, button, icon);

    public static MessageBoxResult Show(Window? owner, string message, string caption)
        => Show(owner, message, caption, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(Window? owner, string message, string caption, MessageBoxButton button)
        => Show(owner, message, caption, button, MessageBoxImage.None);

    /// <summary>
    /// The owner is the explicit window if one is given, else the first active window of the
    /// application, else its main window, and it may stay null with no application. The call blocks
    /// until the dialog closes and returns whatever Result it holds then.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string message, string caption, MessageBoxButton button, MessageBoxImage image)
    {
        var dialog = new NoticeDialogWindow(message, caption, button, image)
        {
            Owner = owner
                ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
                ?? Application.Current?.MainWindow
        };
        dialog.ShowDialog();
        return dialog.Result;
    }
}

/// <summary>공지비서 전용 알림창을 표시합니다.</summary>
public partial class NoticeDialogWindow : Window
{
    private readonly MessageBoxButton _buttons;

    /// <summary>
    /// Result starts as No for the YesNo and YesNoCancel kinds and as OK otherwise. A dialog closed
    /// without pressing any button, such as by the title-bar close, returns that default. An empty
    /// or whitespace caption falls back to the default title.
    /// </summary>
    public NoticeDialogWindow(string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
    {
        InitializeComponent();
        // Bindings in the window resolve against its own properties, such as Highlights.
        DataContext = this;

        _buttons = buttons;
        Result = buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
            ? MessageBoxResult.No
            : MessageBoxResult.OK;
        Title = string.IsNullOrWhiteSpace(caption) ? "공지비서" : caption;
        HeadingText.Text = Title;
        MessageText.Text = message.Trim();

        ConfigureAppearance(image);
        ConfigureButtons(buttons);
        AddHighlights(message);
    }

    public MessageBoxResult Result { get; private set; }
    /// <summary>
    /// Filled only inside the constructor, before the window is shown.
    /// </summary>
    public List<string> Highlights { get; } = new();

    private void ConfigureAppearance(MessageBoxImage image)
    {
        // Each case yields an icon glyph, a badge background and an accent color. Hand and Stop
        // share Error's enum value, and Exclamation shares Warning's, so they take those branches.
        // None falls to the neutral default.
        var (iconText, badgeColor, accentColor) = image switch
        {
            MessageBoxImage.Error => ("×", "#FEE2E2", "#B91C1C"),
            MessageBoxImage.Warning => ("!", "#FFF7ED", "#C2410C"),
            MessageBoxImage.Question => ("?", "#EFF6FF", "#1D4ED8"),
            MessageBoxImage.Information => ("i", "#EFF6FF", "#1D4ED8"),
            _ => ("•", "#F1F5F9", "#334155")
        };

        IconText.Text = iconText;
        IconText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(accentColor));
        IconBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(badgeColor));

        // Only Error turns the primary button red. The border reuses the same brush so it matches
        // the fill.
        var primaryBrushColor = image == MessageBoxImage.Error ? "#DC2626" : "#0066D6";
        PrimaryButton.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(primaryBrushColor));
        PrimaryButton.BorderBrush = PrimaryButton.Background;
        PrimaryButton.Foreground = System.Windows.Media.Brushes.White;
    }

    /// <summary>
    /// Buttons this method does not make visible keep the visibility they have from the window
    /// markup. IsCancel decides what Escape does. With YesNo, Escape presses the secondary button
    /// and gives No. With YesNoCancel, it presses the cancel button and gives Cancel. With OK, no
    /// button is marked cancel.
    /// </summary>
    private void ConfigureButtons(MessageBoxButton buttons)
    {
        switch (buttons)
        {
            case MessageBoxButton.OK:
                PrimaryButton.Content = "확인";
                PrimaryButton.IsDefault = true;
                break;
            case MessageBoxButton.OKCancel:
                CancelButton.Visibility = Visibility.Visible;
                PrimaryButton.Content = "확인";
                PrimaryButton.IsDefault = true;
                CancelButton.IsCancel = true;
                break;
            case MessageBoxButton.YesNo:
                SecondaryButton.Visibility = Visibility.Visible;
                PrimaryButton.Content = "계속하기";
                SecondaryButton.Content = "취소";
                PrimaryButton.IsDefault = true;
                SecondaryButton.IsCancel = true;
                break;
            case MessageBoxButton.YesNoCancel:
                CancelButton.Visibility = Visibility.Visible;
                SecondaryButton.Visibility = Visibility.Visible;
                PrimaryButton.Content = "계속하기";
                SecondaryButton.Content = "아니요";
                PrimaryButton.IsDefault = true;
                CancelButton.IsCancel = true;
                break;
        }
    }

    /// <summary>
    /// Highlights are collected in a fixed order: text inside curly single quotes, clock times,
    /// automatic-send ON/OFF phrases, and then fixed labels for three known sentences. The shared
    /// set drops repeats across all passes. The panel is collapsed when nothing was found.
    /// </summary>
    private void AddHighlights(string message)
    {
        var known = new HashSet<string>(StringComparer.Ordinal);

        foreach (Match match in Regex.Matches(message, "‘([^’]+)’"))
            AddHighlight(match.Groups[1].Value, known);
        // The word boundaries keep a time from being cut out of a longer number. "14:30" and
        // "9:05:10" match, but "123:45" does not, because no boundary falls between 1 and 2.
        foreach (Match match in Regex.Matches(message, @"\b\d{1,2}:\d{2}(?::\d{2})?\b"))
            AddHighlight(match.Value, known);
        foreach (Match match in Regex.Matches(message, @"자동발송\s*(?:ON|OFF)"))
            AddHighlight(match.Value, known);
        if (message.Contains("예약 목록에는 표시되지 않습니다", StringComparison.Ordinal))
            AddHighlight("예약 목록에 표시 안 함", known);
        if (message.Contains("원본 예약과 발송 이력은 변경되지 않습니다", StringComparison.Ordinal))
            AddHighlight("원본 예약·발송 이력 유지", known);
        if (message.Contains("관리자 승인", StringComparison.Ordinal))
            AddHighlight("관리자 승인 후 이용 가능", known);

        HighlightsPanel.Visibility = Highlights.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void AddHighlight(string value, HashSet<string> known)
    {
        value = value.Trim();
        // Values that are blank after trimming, longer than 48 characters or already added are
        // skipped. Comparison is ordinal, so strings differing only in case both stay.
        if (value.Length == 0 || value.Length > 48 || !known.Add(value)) return;
        Highlights.Add(value);
    }

    /// <summary>
    /// For OK and OKCancel the primary button returns OK; for the yes/no kinds it returns Yes.
    /// </summary>
    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        Result = _buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
            ? MessageBoxResult.Yes
            : MessageBoxResult.OK;
        Close();
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.No;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.Cancel;
        Close();
    }
}

/// <summary>비밀번호 재설정 이메일을 요청하는 단일 입력창입니다.</summary>
public partial class PasswordResetRequestWindow : Window
{

    private readonly AuthService _authService;

    public PasswordResetRequestWindow(AuthService authService)
    {
        InitializeComponent();
        _authService = authService;

        Loaded += (_, _) => EmailBox.Focus();
    }

    /// <summary>
    /// The button stays disabled only while the request is awaited. The finally block turns it back
    /// on whether the attempt fails, succeeds or throws. Setting DialogResult after the success
    /// notice closes this window.
    /// </summary>
    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        if (!IsEmailAddress(email))
        {
            ShowMessage("올바른 이메일 주소를 입력하세요.");
            return;
        }

        SubmitButton.IsEnabled = false;
        MessageText.Visibility = Visibility.Collapsed;
        try
        {
            // A failed attempt keeps the window open and shows the service's message inline so the
            // user can retry.
            var attempt = await _authService.RequestPasswordResetAsync(email);
            if (!attempt.Success)
            {
                ShowMessage(attempt.Message);
                return;
            }

            NoticeDialog.Show(attempt.Message + "\n\n재설정 이메일이 보이지 않으면 스팸메일함도 확인하세요.", "재설정 이메일", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private void EmailBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the email box acts like the submit button, so it too does nothing while the
        // button is disabled for a running request.
        if (e.Key == System.Windows.Input.Key.Enter && SubmitButton.IsEnabled)
            Submit_Click(sender, new RoutedEventArgs());
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowMessage(string message)
    {
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;
    }

    internal static bool IsEmailAddress(string value)
    {
        try
        {
            var address = new System.Net.Mail.MailAddress(value);
            return address.Address.Equals(value, StringComparison.OrdinalIgnoreCase);
        }
        // An empty address throws ArgumentException rather than FormatException.
        catch (Exception error) when (error is FormatException or ArgumentException)
        {
            return false;
        }
    }
}

/// <summary>이메일에서 받은 재설정 링크를 완료하는 새 비밀번호 입력창입니다.</summary>
public partial class PasswordResetConfirmWindow : Window
{
    private readonly AuthService _authService;
    /// <summary>
    /// Passed unchanged to the service with the new password.
    /// </summary>
    private readonly string _recoveryToken;

    public PasswordResetConfirmWindow(AuthService authService, string recoveryToken)
    {
        InitializeComponent();
        _authService = authService;
        _recoveryToken = recoveryToken;

        Loaded += (_, _) => NewPasswordBox.Focus();
    }

    /// <summary>
    /// Both checks run before any request, so a short or mismatched password never reaches the
    /// service. Length counts UTF-16 characters, so "abc12" is rejected at 5.
    /// </summary>
    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        var password = NewPasswordBox.Password;
        if (password.Length < 6)
        {
            ShowMessage("비밀번호는 6자 이상으로 입력하세요.");
            return;
        }

        // Ordinal comparison means the two entries must match exactly, case included.
        if (!string.Equals(password, ConfirmPasswordBox.Password, StringComparison.Ordinal))
        {
            ShowMessage("비밀번호 확인이 일치하지 않습니다.");
            return;
        }

        SubmitButton.IsEnabled = false;
        MessageText.Visibility = Visibility.Collapsed;
        try
        {
            var attempt = await _authService.ConfirmPasswordResetAsync(_recoveryToken, password);
            if (!attempt.Success)
            {
                ShowMessage(attempt.Message);
                return;
            }

            NoticeDialog.Show(attempt.Message, "비밀번호 변경", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        finally
        {
            // The button is turned back on here even after success, when DialogResult has already
            // closed the window.
            SubmitButton.IsEnabled = true;
        }
    }

    private void ConfirmPasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the confirm box submits, unless a request already runs. Enter in the first box
        // does not.
        if (e.Key == System.Windows.Input.Key.Enter && SubmitButton.IsEnabled)
            Submit_Click(sender, new RoutedEventArgs());
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowMessage(string message)
    {
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;
    }
}
