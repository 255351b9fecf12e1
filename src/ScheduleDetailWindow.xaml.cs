/*
 * Shows one scheduled send with its title, rooms, date and time, status, folder and an ordered
 * list of content elements, which can be edited only when canEdit is true. The window edits clones
 * of the given elements, and the caller reads the results through ContentElements,
 * ReservationTitle, ChatRoom and ScheduledAt. Saving, test sending and duplicating are handed to
 * callbacks that receive this window. Save validates the input first and closes with DialogResult
 * true unless SaveRequested returns false; test send and duplicate close the window only when
 * their callback returns true.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Bratetor.Services;
using System.Windows;
using System.Windows.Media;

namespace Bratetor;

public partial class ScheduleDetailWindow : Window
{
    private readonly bool _canEdit;
    public ObservableCollection<SendContentElement> ContentElements { get; } = [];
    /// <summary>
    /// Returning false keeps the window open; returning true, or having no callback, lets Save
    /// close it.
    /// </summary>
    public Func<ScheduleDetailWindow, bool>? SaveRequested { get; set; }
    public Func<ScheduleDetailWindow, bool>? TestSendRequested { get; set; }
    public Func<ScheduleDetailWindow, bool>? DuplicateRequested { get; set; }

    public string ReservationTitle => ReservationTitleBox.Text.Trim();
    /// <summary>
    /// Normalises the box text by parsing it with RoomList and joining the result again.
    /// </summary>
    public string ChatRoom => RoomList.Join(RoomList.Parse(ChatRoomBox.Text));

    public DateTime? ScheduledAt
    {
        get
        {
            // Null when no date is picked or either combo box has no selection that parses as a
            // number.
            if (SendDatePicker.SelectedDate is null
                || !int.TryParse(HourBox.SelectedItem?.ToString(), out var hour)
                || !int.TryParse(MinuteBox.SelectedItem?.ToString(), out var minute))
                return null;
            // For example, hour "09" and minute "30" give 09:30 on the selected day, because the
            // day's time part is dropped first.
            return SendDatePicker.SelectedDate.Value.Date.AddHours(hour).AddMinutes(minute);
        }
    }

    public ScheduleDetailWindow(ScheduleItem item,
                                IEnumerable<SendContentElement> contentElements,
                                bool canEdit)
    {
        InitializeComponent();
        DatePickerUi.UseIconlessCalendar(SendDatePicker);
        // Makes this window the binding source so the XAML can bind to ContentElements.
        DataContext = this;
        _canEdit = canEdit;
        // The items are two-digit strings, so the hour and minute selected below must use the same
        // "D2" format to match an item.
        for (var hour = 0; hour < 24; hour++) HourBox.Items.Add(hour.ToString("D2"));
        for (var minute = 0; minute < 60; minute++) MinuteBox.Items.Add(minute.ToString("D2"));

        ReservationTitleBox.Text = item.Title;
        ChatRoomBox.Text = RoomList.ToInput(item.ChatRoom);
        SendDatePicker.SelectedDate = item.When.Date;
        HourBox.SelectedItem = item.When.Hour.ToString("D2");
        MinuteBox.SelectedItem = item.When.Minute.ToString("D2");
        StatusBox.Text = item.Status;
        SequenceBox.Text = item.IsSequential ? $"연속 {item.SequenceOrder}번째" : "일반 예약";
        // Cloning keeps additions, edits and reordering away from the caller's elements until it
        // reads ContentElements.
        foreach (var element in contentElements) ContentElements.Add(element.Clone());
        FolderPathBox.Text = item.Folder;
        RefreshElements();
        ApplyEditMode();
        ShowFailureDetail(item);
    }

    private void ApplyEditMode()
    {
        ReservationTitleBox.IsReadOnly = !_canEdit;
        ChatRoomBox.IsReadOnly = !_canEdit;
        SendDatePicker.IsEnabled = _canEdit;
        HourBox.IsEnabled = _canEdit;
        MinuteBox.IsEnabled = _canEdit;
        AddElementButton.Visibility = _canEdit ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = _canEdit ? Visibility.Visible : Visibility.Collapsed;
        // Edit mode keeps the badge as defined in XAML; read-only mode turns it grey and explains
        // why editing is off.
        if (_canEdit) return;
        ModeBadge.Background = new SolidColorBrush(Color.FromRgb(226, 232, 240));
        ModeBadgeText.Text = "읽기 전용";
        ModeBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85));
        EditNoticeText.Text = "발송이 시작되었거나 완료된 항목은 상세 내용만 확인할 수 있습니다.";
    }

    private void ShowFailureDetail(ScheduleItem item)
    {
        // Only statuses that begin with "발송 실패" show the failure panel; when no detail was
        // recorded, a generic hint is shown instead.
        if (!item.Status.StartsWith("발송 실패", StringComparison.Ordinal)) return;
        FailureNotice.Visibility = Visibility.Visible;
        FailureDetailText.Text = string.IsNullOrWhiteSpace(item.ResultDetail)
            ? "세부 오류 기록이 없습니다. 카카오톡 실행 상태와 대상 채팅방 이름을 확인한 뒤 테스트발송으로 다시 확인해 보세요."
            : item.ResultDetail;
    }

    private void AddElement_Click(object sender, RoutedEventArgs e)
    {
        if (!_canEdit) return;
        var editor = new ContentElementWindow { Owner = this };
        if (editor.ShowDialog() != true || editor.Result is null) return;
        ContentElements.Add(editor.Result);
        RefreshElements();
    }

    private void EditElement_Click(object sender, RoutedEventArgs e)
    {
        if (!_canEdit || ElementsList.SelectedItem is not SendContentElement existing) return;
        // The index is taken before the dialog opens so the result replaces the same slot in the
        // list.
        var index = ContentElements.IndexOf(existing);
        var editor = new ContentElementWindow(existing) { Owner = this };
        if (editor.ShowDialog() != true || editor.Result is null) return;
        ContentElements[index] = editor.Result;
        ElementsList.SelectedIndex = index;
        RefreshElements();
    }

    private void MoveElementUp_Click(object sender, RoutedEventArgs e)
    {
        // Each row's buttons carry their element through DataContext; index > 0 also excludes -1
        // when the element is not found.
        if (!_canEdit || sender is not FrameworkElement { DataContext: SendContentElement element }) return;
        var index = ContentElements.IndexOf(element);
        if (index > 0) ContentElements.Move(index, index - 1);
    }

    private void MoveElementDown_Click(object sender, RoutedEventArgs e)
    {
        if (!_canEdit || sender is not FrameworkElement { DataContext: SendContentElement element }) return;
        var index = ContentElements.IndexOf(element);
        // The index >= 0 check covers an element that is not in the collection.
        if (index >= 0 && index < ContentElements.Count - 1) ContentElements.Move(index, index + 1);
    }

    private void RemoveElement_Click(object sender, RoutedEventArgs e)
    {
        if (!_canEdit || sender is not FrameworkElement { DataContext: SendContentElement element }) return;
        ContentElements.Remove(element);
        RefreshElements();
    }

    /// <summary>
    /// Moves need no refresh, since they never change the count.
    /// </summary>
    private void RefreshElements() => EmptyElementsText.Visibility =
        ContentElements.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!Directory.Exists(FolderPathBox.Text))
        {
            NoticeDialog.Show(this, "작업 폴더를 찾을 수 없습니다.", "작업 폴더");
            return;
        }
        // The path is quoted so a folder containing spaces reaches explorer as a single argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{FolderPathBox.Text}\"") { UseShellExecute = true });
    }

    private void TestSend_Click(object sender, RoutedEventArgs e)
    {
        if (TestSendRequested?.Invoke(this) == true) Close();
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (DuplicateRequested?.Invoke(this) == true) Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!_canEdit) return;
        if (ScheduledAt is null)
        {
            NoticeDialog.Show(this, "발송 날짜와 시간을 선택하세요.", "입력 확인");
            return;
        }
        // Allows one minute of grace: at 10:00:30, a send at 09:59 is refused (it is before
        // 09:59:30) while one at 10:00 is accepted.
        if (ScheduledAt.Value < DateTime.Now.AddMinutes(-1))
        {
            NoticeDialog.Show(this, "발송 전인 예약만 수정할 수 있습니다.", "수정할 수 없음");
            return;
        }
        var roomError = RoomList.ValidateInput(ChatRoomBox.Text);
        if (roomError is not null)
        {
            NoticeDialog.Show(this, roomError, "입력 확인");
            return;
        }
        if (ContentElements.Count == 0)
        {
            NoticeDialog.Show(this, "이미지 또는 텍스트 요소를 하나 이상 추가하세요.", "입력 확인");
            return;
        }
        // With no callback the comparison is false, so the dialog still closes with true.
        if (SaveRequested?.Invoke(this) == false) return;
        DialogResult = true;
    }
}
