/*
 * Keeps reservations for timed chat-room sends as pipe-separated lines in text files under the
 * user's Documents folder. Each reservation's status comes from matching per-room signatures
 * against the helper's send-history file. The editor, whose elements live in ContentElements,
 * builds, edits, duplicates, chains and cancels reservations; SaveSchedules writes the file and
 * LoadSchedules rebuilds every row from disk. AuthService sessions decide whether reservations may
 * be created and whether the external helper process may run, and authorization changes are
 * written to a settings file and to a helper config carrying a signed permit. The helper is found
 * by name and full path, and a two-second timer repaints the toggle. One-time test sends use a
 * separate file that is emptied at startup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Bratetor.Services;

namespace Bratetor;

public partial class MainWindow
{
    /// <summary>
    /// Only this many trailing lines of the history file are parsed by ReadSendHistory, so results
    /// older than the last 500 lines are not read.
    /// </summary>
    private const int MaxRecentHistoryRows = 500;
    /// <summary>
    /// Every data file and job folder sits under this folder; the constructor's
    /// Directory.CreateDirectory(JobsRoot) also creates it before anything reads or writes here.
    /// </summary>
    private readonly string _dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bratetor");
    private string JobsRoot => Path.Combine(_dataRoot, "작업 보관함");
    /// <summary>
    /// Reservation file read by LoadSchedules and startup expiry and written by SaveSchedules: one
    /// line per reservation as "time | folder | rooms", plus "| group | order" for chained sends.
    /// </summary>
    private string ScheduleFile => Path.Combine(_dataRoot, "발송예약.txt");
    /// <summary>
    /// One-time test sends are appended here by QueueOneTimeSend, and the file is emptied at every
    /// startup.
    /// </summary>
    private string OneTimeScheduleFile => Path.Combine(_dataRoot, "일회성발송.txt");
    private string OneTimeJobsRoot => Path.Combine(JobsRoot, "테스트 발송");
    /// <summary>
    /// Append-only log that receives reservation lines dropped at startup because their time had
    /// already passed.
    /// </summary>
    private string ExpiredScheduleLog => Path.Combine(_dataRoot, "지난예약.log");
    /// <summary>
    /// Result lines need at least six pipe-separated fields, with the scheduled time as
    /// yyyyMMddHHmmss in the third field; RemoveSendHistories rebuilds signatures from the third,
    /// fourth and fifth fields.
    /// </summary>
    private string SendHistoryFile => Path.Combine(_dataRoot, "발송이력.txt");
    private string SettingsFile => Path.Combine(_dataRoot, "설정.ini");
    /// <summary>
    /// GetFullPath normalises the path so it can be compared with the MainModule path of running
    /// processes in StopAgent and IsAgentRunning.
    /// </summary>
    private string AgentPath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "bratetor-helper.exe"));
    private static string AppVersion => BuildInfo.DisplayVersion;
    /// <summary>
    /// IsImage compares extensions against this list without regard to case.
    /// </summary>
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp"];
    /// <summary>
    /// Holds every row, both active reservations and history-only results; Schedules is the
    /// filtered, sorted copy that the grid shows.
    /// </summary>
    private readonly List<ScheduleItem> _allSchedules = new();
    private string _chatRoom = "";
    /// <summary>
    /// Folder of the reservation loaded into the editor; null means the next save creates a new
    /// reservation.
    /// </summary>
    private string? _editingFolder;
    /// <summary>
    /// Set only when a chain starts from a reservation that had no group yet; on save that
    /// reservation is rewritten as order 1 of the new group.
    /// </summary>
    private string? _pendingSequenceLeaderFolder;
    /// <summary>
    /// Position the edited reservation gets within its group; SaveCurrentReservation raises it to
    /// at least 1 whenever a group name is set.
    /// </summary>
    private int _editingSequenceOrder;
    /// <summary>
    /// User's auto-send switch, persisted as EnableSend; WriteMacroConfig writes EnableSend=1 only
    /// when this and CanAutoSend both hold.
    /// </summary>
    private bool _enableSend;
    /// <summary>
    /// Must equal one of the tab tags handled by ApplyScheduleFilter and UpdateHistoryTabs; any
    /// other value shows every row.
    /// </summary>
    private string _historyFilter = "예약중";
    /// <summary>
    /// Polls the helper process because it can start or exit outside this window.
    /// </summary>
    private readonly DispatcherTimer _agentStatusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Runs only while authorization is ready; the authorization methods start and stop it.
    /// </summary>
    private readonly DispatcherTimer _authHeartbeatTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    private readonly DispatcherTimer _remoteSupportTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly RemoteSupportService _remoteSupport = new();
    private readonly AuthService _authService = new();
    private readonly ProductService _productService = new();
    /// <summary>
    /// The auto-send-off warning is skipped only while today's date equals this value, so the
    /// suppression lapses the next day.
    /// </summary>
    private DateOnly? _skipAutoSendOffWarningDate;
    private AuthSession? _authSession;
    private RemoteSupportWindow? _remoteSupportWindow;
    /// <summary>
    /// True only when the session's license status is "active"; CanCreateSchedule and CanAutoSend
    /// both require it.
    /// </summary>
    private bool _authorizationReady;
    /// <summary>
    /// Last non-network heartbeat failure; RequirePermission shows its message until
    /// ApplyAuthorization or a disconnect clears it.
    /// </summary>
    private AuthAttempt? _lastAuthorizationFailure;
    /// <summary>
    /// Records that a helper was running at startup; the constructor stops it, and
    /// ApplyAuthorization restarts it once when auto-send is confirmed.
    /// </summary>
    private bool _restartAgentAfterAuthorization;
    private static readonly DropShadowEffect AutoSendGlow = CreateAutoSendGlow();

    public ObservableCollection<ScheduleItem> Schedules { get; } = [];
    public ScheduleItem? SelectedSchedule { get; set; }
    public ObservableCollection<SendContentElement> ContentElements { get; } = [];

    /// <summary>
    /// Order matters here: settings are read first, a leftover helper is stopped, and stale
    /// one-time and expired lines are purged before the first LoadSchedules, so the list starts
    /// from future work only.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Title = $"공지비서 · {AppVersion}";
        DatePickerUi.UseIconlessCalendar(SendDate);
        // Passing true delivers left-button presses even after a grid element has marked them
        // handled, as row selection can do, so the handler can detect double clicks itself.
        ScheduleGrid.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ScheduleGrid_MouseDoubleClick), true);
        DataContext = this;
        Directory.CreateDirectory(JobsRoot);
        ReadSettings();
        // A helper left over from an earlier run is stopped until this session's authorization is
        // known, so it does not keep sending on an old permit.
        _restartAgentAfterAuthorization = IsAgentRunning();
        if (_restartAgentAfterAuthorization) StopAgent();
        ClearPendingOneTimeSendsOnStartup();
        var removedExpired = RemoveExpiredSchedulesOnStartup();
        // Items are two-digit strings from "00"; they are filled before ClearEditor because
        // SetScheduledTime selects them by exactly that text.
        for (var i = 0; i < 24; i++) HourBox.Items.Add(i.ToString("D2"));
        for (var i = 0; i < 60; i++) MinuteBox.Items.Add(i.ToString("D2"));
        ClearEditor();
        LoadSchedules();
        UpdateHistoryTabs();
        _agentStatusTimer.Tick += (_, _) => UpdateAgentStatus();
        _agentStatusTimer.Start();
        UpdateAgentStatus();
        // The heartbeat is silent, so a failure only changes state and status text and opens no
        // dialog.
        _authHeartbeatTimer.Tick += async (_, _) => await RefreshAuthorizationAsync(silent: true);
        _remoteSupportTimer.Tick += (_, _) => UpdateRemoteSupportRemaining();
        // The handlers go through Dispatcher.BeginInvoke so that controls are touched on the
        // window's thread; the exit code and diagnostic are read before the window is closed.
        _remoteSupport.Stopped += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            var exitCode = _remoteSupport.LastExitCode;
            var diagnostic = _remoteSupport.LastDiagnostic;
            CloseRemoteSupportWindow("원격지원 연결이 종료되었습니다.");
            var exit = exitCode is null ? "" : $"\n\n에이전트 종료 코드: {exitCode}";
            var detail = string.IsNullOrWhiteSpace(diagnostic) ? "" : "\n\n에이전트 진단: " + diagnostic;
            NoticeDialog.Show("원격지원 에이전트가 연결을 유지하지 못하고 종료되었습니다." + exit + detail + "\n\n잠시 후 다시 시도해 주세요. 계속되면 고객센터에 종료 코드와 진단 내용을 알려주세요.", "원격지원 연결 종료", icon: MessageBoxImage.Warning);
        });
        _remoteSupport.Expired += (_, _) => Dispatcher.BeginInvoke(() => CloseRemoteSupportWindow("원격지원 시간이 만료되어 연결을 종료했습니다."));
        // Set after the rest of construction, so this count is what the status bar shows unless a
        // later step replaces it.
        if (removedExpired > 0) StatusText.Text = $"지난 예약 {removedExpired}건은 재실행 발송 대상에서 제외했습니다.";
        // Timers and remote support end with the window; the helper process is not stopped here.
        Closed += (_, _) => { _agentStatusTimer.Stop(); _authHeartbeatTimer.Stop(); _remoteSupportTimer.Stop(); _remoteSupport.Dispose(); };
    }

    /// <summary>
    /// Public fire-and-forget entry point that callers cannot await; it only starts
    /// RestoreAuthorizationAsync.
    /// </summary>
    public async void BeginAuthorizationRestore() => await RestoreAuthorizationAsync();

    /// <summary>
    /// Tries the stored session first. When that fails with a message that is not a network issue,
    /// the stored session is cleared; an outage keeps it for a later retry. On first launch the
    /// login dialog opens, otherwise a network failure only updates the status text.
    /// </summary>
    private async Task RestoreAuthorizationAsync()
    {
        var restored = await _authService.TryRestoreAsync();
        if (restored.Success && restored.Session is not null)
        {
            ApplyAuthorization(restored.Session, restored.Message);
            return;
        }

        if (!string.IsNullOrWhiteSpace(restored.Message) && !restored.IsNetworkIssue)
            _authService.ClearSession();

        _authorizationReady = false;
        _authSession = null;
        UpdateAuthorizationMenu();
        if (CurrentApp.IsFirstLaunch)
        {
            ShowAuthorizationDialog();
            return;
        }
        if (restored.IsNetworkIssue)
            StatusText.Text = "계정 이용 권한을 확인하지 못했습니다. 인터넷 연결을 확인한 뒤 메뉴에서 다시 시도하세요.";
    }

    private static App CurrentApp => (App)Application.Current;

    /// <summary>
    /// A successful dialog applies the session with no status message, so ApplyAuthorization shows
    /// AuthorizationSummary, and then the account details open.
    /// </summary>
    private void ShowAuthorizationDialog()
    {
        var window = new AuthWindow(_authService) { Owner = this };
        if (window.ShowDialog() == true && window.Session is not null)
        {
            ApplyAuthorization(window.Session, null);
            new AccountInfoWindow(window.Session) { Owner = this }.ShowDialog();
        }
    }

    /// <summary>
    /// Stores the session and clears the last failure. It disables features the license lacks,
    /// rewrites the helper config so the permit matches the new rights, and restarts a helper
    /// stopped at startup. For example, an active license with CanAutoSend false keeps the
    /// heartbeat running but stops the helper and writes an empty signature.
    /// </summary>
    private void ApplyAuthorization(AuthSession session, string? status)
    {
        _authSession = session;
        _lastAuthorizationFailure = null;
        _authorizationReady = session.License.Status.Equals("active", StringComparison.OrdinalIgnoreCase);
        UpdateAuthorizationMenu();
        // The heartbeat stops only when the license is not active; a license that lacks only
        // auto-send keeps being rechecked.
        if (!_authorizationReady || !CanAutoSend()) { if (!_authorizationReady) _authHeartbeatTimer.Stop(); StopAgent(); }
        WriteMacroConfig();
        if (_authorizationReady) _authHeartbeatTimer.Start();
        if (_restartAgentAfterAuthorization && CanAutoSend())
        {
            // The flag is cleared before StartAgent, so the startup restart happens at most once.
            _restartAgentAfterAuthorization = false;
            StartAgent(showDialog: false);
        }
        // StopAgent and StartAgent also write status text; this final assignment replaces it when
        // a message or summary is available.
        if (!string.IsNullOrWhiteSpace(status))
            StatusText.Text = status;
        else if (_authorizationReady)
            StatusText.Text = AuthorizationSummary();
    }

    /// <summary>
    /// Does nothing without a session. It tells the server whether sending is live, meaning the
    /// helper is running and the switch is on. A definite refusal revokes everything locally; a
    /// network failure leaves the current rights as they are and only reports when not silent.
    /// </summary>
    private async Task RefreshAuthorizationAsync(bool silent)
    {
        if (_authSession is null) return;
        var heartbeat = await _authService.HeartbeatAsync(_authSession, IsAgentRunning() && _enableSend);
        if (heartbeat.Success && heartbeat.Session is not null)
        {
            ApplyAuthorization(heartbeat.Session, silent ? null : "이용 권한을 새로 확인했습니다.");
            return;
        }
        if (!heartbeat.IsNetworkIssue)
        {
            // Revocation order: rights flag off, failure kept for RequirePermission, timer off,
            // menu updated, helper killed, then a config without a valid permit is written.
            _authorizationReady = false;
            _lastAuthorizationFailure = heartbeat;
            _authHeartbeatTimer.Stop();
            UpdateAuthorizationMenu();
            StopAgent();
            WriteMacroConfig();
            StatusText.Text = heartbeat.Message ?? "이용 권한이 종료되었습니다.";
            if (!silent) NoticeDialog.Show(heartbeat.Message ?? "이용 권한이 종료되었습니다.", "이용 권한 확인", icon: MessageBoxImage.Warning);
        }
        else if (!silent)
        {
            NoticeDialog.Show(heartbeat.Message ?? "서버에 연결하지 못했습니다.", "이용 권한 확인", icon: MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Needs an active, ready license, then uses the server's CanCreateSchedule value when present,
    /// otherwise CanAutoSend. For example, null with CanAutoSend true allows it, and false with
    /// CanAutoSend true refuses it.
    /// </summary>
    private bool CanCreateSchedule() => _authorizationReady && _authSession?.License is { Status: var status } && string.Equals(status, "active", StringComparison.OrdinalIgnoreCase) && (_authSession.License.CanCreateSchedule ?? _authSession.License.CanAutoSend == true);
    /// <summary>
    /// Status is compared again beside _authorizationReady, so both the flag and the current
    /// license must agree before the helper may send.
    /// </summary>
    private bool CanAutoSend() => _authorizationReady && _authSession?.License is { Status: var status, CanAutoSend: true } && string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true when the requested right holds; otherwise it shows one explanatory dialog and
    /// returns false. A remembered server failure message takes precedence over the generic texts,
    /// which differ for expired licenses and for the kind of permission missing.
    /// </summary>
    private bool RequirePermission(bool automaticSending)
    {
        if (automaticSending ? CanAutoSend() : CanCreateSchedule()) return true;
        if (_lastAuthorizationFailure?.Message is { Length: > 0 } message)
        {
            NoticeDialog.Show(message + "\n\n" + (_lastAuthorizationFailure.IsAutomationNotPurchased ? "구매 승인은 회사 관리자가 처리합니다." : "메뉴 > 계정 > 계정 연결 / 7일 체험에서 이용 권한을 설정하세요."),
                "이용 권한 필요", icon: MessageBoxImage.Warning);
            return false;
        }
        NoticeDialog.Show((_authSession?.License.Status.Equals("expired", StringComparison.OrdinalIgnoreCase) == true
                ? "체험 기간이 종료되었습니다. 공지비서 로그인 또는 이용 권한이 필요합니다."
                : automaticSending ? "자동발송 권한이 필요합니다." : "예약 생성 권한이 필요합니다.") +
            "\n\n메뉴 > 계정 > 계정 연결 / 7일 체험에서 이용 권한을 설정하세요.",
            "이용 권한 필요", icon: MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Without a session only account connection stays usable and the company-only items are
    /// hidden. With one, product import and remote support appear only for company accounts, and
    /// import items are disabled while an import runs. Both paths end in UpdateAgentStatus, so the
    /// toggle reflects the change at once rather than on the next timer tick.
    /// </summary>
    private void UpdateAuthorizationMenu()
    {
        if (!_authorizationReady || _authSession is null)
        {
            AccountInfoMenuItem.IsEnabled = false;
            AccountConnectionMenuItem.IsEnabled = true;
            RecentProductsMenuItem.Visibility = Visibility.Collapsed;
            ImportRecentProductsButton.Visibility = Visibility.Collapsed;
            RemoteSupportMenuItem.Visibility = Visibility.Collapsed;
            OrderbeeDisconnectMenuItem.IsEnabled = false;
            AccountDisconnectSeparator.Visibility = Visibility.Collapsed;
            UpdateAgentStatus();
            return;
        }
        AccountInfoMenuItem.IsEnabled = true;
        AccountConnectionMenuItem.IsEnabled = false;
        var isCompanyAccount = IsCompanyAccount(_authSession);
        RecentProductsMenuItem.Visibility = isCompanyAccount ? Visibility.Visible : Visibility.Collapsed;
        RecentProductsMenuItem.IsEnabled = !_isImportingProduct;
        ImportRecentProductsButton.Visibility = isCompanyAccount ? Visibility.Visible : Visibility.Collapsed;
        ImportRecentProductsButton.IsEnabled = !_isImportingProduct;
        RemoteSupportMenuItem.Visibility = isCompanyAccount ? Visibility.Visible : Visibility.Collapsed;
        OrderbeeDisconnectMenuItem.IsEnabled = true;
        AccountDisconnectSeparator.Visibility = Visibility.Visible;
        UpdateAgentStatus();
    }

    /// <summary>
    /// A user counts as a company member when either a company id or a non-blank company name is
    /// present.
    /// </summary>
    private static bool IsCompanyAccount(AuthSession? session) => session?.User is { } user && (user.CompanyId is not null || !string.IsNullOrWhiteSpace(user.CompanyName));

    /// <summary>
    /// A trial plan with an end date reports the end in local time; otherwise the text names the
    /// user, prefixed by the company when one is set.
    /// </summary>
    private string AuthorizationSummary()
    {
        if (_authSession?.License.Plan.Equals("trial", StringComparison.OrdinalIgnoreCase) == true &&
            _authSession.License.TrialEndsAt is { } trialEndsAt)
            return $"7일 체험 사용 중 · {trialEndsAt.LocalDateTime:MM월 dd일 HH:mm}까지";

        var user = _authSession?.User;
        if (user is null) return "공지비서 이용 권한이 확인되었습니다.";
        var name = user.Name;
        return string.IsNullOrWhiteSpace(user.CompanyName) ? $"{name}님으로 연결되었습니다." : $"{user.CompanyName} · {name}님으로 연결되었습니다.";
    }

    private static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces invalid file-name characters with spaces, trims spaces and then dots, and cuts to
    /// 50 characters; a blank result falls back to a fixed name. For example, "a/b." becomes "a b".
    /// On Windows '|' is an invalid file-name character, so folder names cannot carry the field
    /// separator.
    /// </summary>
    private static string SafeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string(value.Select(c => invalid.Contains(c) ? ' ' : c).ToArray()).Trim().Trim('.');
        return string.IsNullOrWhiteSpace(name) ? "파일발송" : name[..Math.Min(name.Length, 50)];
    }

    /// <summary>
    /// A missing file reads as empty text.
    /// </summary>
    private static string ReadText(string path) => File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
    /// <summary>
    /// Writes UTF-8 without a byte-order mark and replaces the whole file.
    /// </summary>
    private static void WriteText(string path, string text) => File.WriteAllText(path, text, new UTF8Encoding(false));

    /// <summary>
    /// Returns the first file in the folder whose base name equals the fixed cover name, ignoring
    /// case, and that has an image extension; a missing folder gives null.
    /// </summary>
    private static string? CoverIn(string folder)
    {
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).FirstOrDefault(p =>
                Path.GetFileNameWithoutExtension(p).Equals("커버", StringComparison.OrdinalIgnoreCase) && IsImage(p))
            : null;
    }

    /// <summary>
    /// Images other than the cover file, sorted by full path with the default string comparer; a
    /// missing folder yields an empty sequence.
    /// </summary>
    private static IEnumerable<string> ImagesIn(string folder) =>
        Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).Where(p => IsImage(p) && !Path.GetFileNameWithoutExtension(p).Equals("커버", StringComparison.OrdinalIgnoreCase)).OrderBy(p => p)
            : [];

    /// <summary>
    /// Each line splits at its first '=' only, so values may contain '='. Lines without '=' and
    /// unknown keys are ignored, keys match case-sensitively, and a repeated key takes its last
    /// value. EnableSend is on only for exactly "1", and an unparsable skip date leaves the field
    /// null.
    /// </summary>
    private void ReadSettings()
    {
        if (!File.Exists(SettingsFile)) return;
        foreach (var line in File.ReadLines(SettingsFile, Encoding.UTF8))
        {
            var pair = line.Split('=', 2);
            if (pair.Length != 2) continue;
            if (pair[0] == "ChatRoom") _chatRoom = pair[1].Trim();
            if (pair[0] == "EnableSend") _enableSend = pair[1] == "1";
            if (pair[0] == "SkipAutoSendOffWarningDate"
                && DateOnly.TryParseExact(pair[1].Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var skipDate))
            {
                _skipAutoSendOffWarningDate = skipDate;
            }
        }
    }

    /// <summary>
    /// Rewrites all three keys at once; a null skip date formats as an empty value, which
    /// ReadSettings reads back as null.
    /// </summary>
    private void SaveSettings()
    {
        WriteText(SettingsFile,
            $"ChatRoom={_chatRoom}\n" +
            $"EnableSend={(_enableSend ? "1" : "0")}\n" +
            $"SkipAutoSendOffWarningDate={_skipAutoSendOffWarningDate:yyyy-MM-dd}\n");
    }

    /// <summary>
    /// Saves the user settings, then writes the helper's config and returns its path, which
    /// StartAgent passes on the command line. EnableSend is 1 only when the switch is on and
    /// auto-send is allowed. The permit times are written in UTC as yyyyMMddHHmmss, and the issue
    /// time uses the server's clock when the session carries it.
    /// </summary>
    private string WriteMacroConfig()
    {
        SaveSettings();
        var config = Path.Combine(_dataRoot, "발송기설정.ini");
        var sendingEnabled = _enableSend && CanAutoSend();
        var canAutomate = CanAutoSend();
        // When auto-send is not allowed the expiry is the current moment, so the written permit is
        // already expired and the signature is empty.
        var permitExpiresAt = GetAutoSendPermitExpiry();
        var permitIssuedAt = _authSession?.ServerTime ?? DateTimeOffset.UtcNow;
        var permitSignature = canAutomate ? SendPermit.Sign(permitExpiresAt, permitIssuedAt) : "";
        WriteText(config,
            $"[General]\nEnableSend={(sendingEnabled ? "1" : "0")}\n" +
            $"CanAutoSend={(canAutomate ? "1" : "0")}\n" +
            $"PermitExpiresAt={permitExpiresAt.UtcDateTime:yyyyMMddHHmmss}\n" +
            $"PermitIssuedUtc={permitIssuedAt.UtcDateTime:yyyyMMddHHmmss}\n" +
            $"PermitSignature={permitSignature}\n" +
            $"PermitMachineId={SendPermit.MachineId}\n" +
            $"ScheduleFile={ScheduleFile}\n" +
            $"OneTimeScheduleFile={OneTimeScheduleFile}\n" +
            $"HistoryFile={SendHistoryFile}\n" +
            "ChatRoom=1\nAutoOpenChatRoom=1\nPollSeconds=1\nGroupedDelaySeconds=2\n" +
            "MaxLateMinutes=10\nInputBottomOffset=55\nAttachmentX=87\n" +
            "AttachmentBottomOffset=25\nTextDelayMs=800\nImageDialogDelayMs=1800\n" +
            "BetweenMessagesMs=1500\n");
        return config;
    }

    /// <summary>
    /// The permit lasts 72 hours from the last verification, capped at the trial end. For example,
    /// verified Monday 10:00 with the trial ending Tuesday 18:00 gives Tuesday 18:00 instead of
    /// Thursday 10:00.
    /// </summary>
    private DateTimeOffset GetAutoSendPermitExpiry()
    {
        if (_authSession is null || !CanAutoSend()) return DateTimeOffset.Now;
        var expiresAt = _authSession.LastVerifiedAt.AddHours(72);
        if (_authSession.License.TrialEndsAt is { } trialEndsAt && trialEndsAt < expiresAt) expiresAt = trialEndsAt;
        return expiresAt;
    }

    /// <summary>
    /// Moves every line whose time parses and lies before startup into the expiry log, stamped with
    /// the startup time and reason; lines that do not parse are kept. The reservation file is
    /// rewritten only when something expired, and the count feeds the constructor's status text.
    /// For example, at 09:00 a line for 08:55 is logged and dropped while one for 09:05 stays.
    /// </summary>
    private int RemoveExpiredSchedulesOnStartup()
    {
        if (!File.Exists(ScheduleFile)) return 0;

        var startupTime = DateTime.Now;
        var activeLines = new List<string>();
        var expiredLines = new List<string>();

        foreach (var line in File.ReadLines(ScheduleFile, Encoding.UTF8))
        {
            // Fields are trimmed, and both dash and slash date forms are accepted, matching
            // LoadSchedules.
            var fields = line.Split('|', StringSplitOptions.TrimEntries);
            if (fields.Length >= 2 &&
                DateTime.TryParseExact(fields[0], ["yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss"],
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var scheduledAt) &&
                scheduledAt < startupTime)
            {
                expiredLines.Add(line);
                continue;
            }

            activeLines.Add(line);
        }

        if (expiredLines.Count == 0) return 0;

        // The kept lines are joined without a trailing line break.
        WriteText(ScheduleFile, string.Join(Environment.NewLine, activeLines));
        var logLines = expiredLines.Select(line =>
            $"{startupTime:yyyy-MM-dd HH:mm:ss} | 앱 시작 시 만료 제외 | {line}");
        File.AppendAllLines(ExpiredScheduleLog, logLines, new UTF8Encoding(false));
        return expiredLines.Count;
    }

    /// <summary>
    /// The file is emptied rather than deleted, and the job folders it pointed to stay on disk.
    /// </summary>
    private void ClearPendingOneTimeSendsOnStartup()
    {
        if (!File.Exists(OneTimeScheduleFile)) return;

        // 일회성 발송은 앱을 다시 켰을 때 미발송 건을 재실행하지 않도록 파일을 비운다.
        WriteText(OneTimeScheduleFile, "");
    }

    /// <summary>
    /// Rebuilds both lists from disk. Each parseable reservation line becomes a row whose status is
    /// derived from the send history room by room, and history results that match no reservation
    /// line are added as finished rows. The summary counts and the filtered grid are refreshed at
    /// the end.
    /// </summary>
    private void LoadSchedules()
    {
        Schedules.Clear();
        _allSchedules.Clear();
        var history = ReadSendHistory();
        var pendingCount = 0;
        var sequenceOrderByGroup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        if (File.Exists(ScheduleFile))
        {
            foreach (var line in File.ReadLines(ScheduleFile, Encoding.UTF8))
            {
                var fields = line.Split('|', StringSplitOptions.TrimEntries);
                if (fields.Length < 2 || !DateTime.TryParseExact(fields[0],
                        ["yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss"],
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out var scheduledAt)) continue;

                var folder = fields[1];
                var hasChatRoom = fields.Length >= 3 && !string.IsNullOrWhiteSpace(fields[2]);
                // A line without a room field is treated as room "1".
                var chatRoom = hasChatRoom ? fields[2] : "1";
                var sequenceGroup = fields.Length >= 4 ? fields[3] : "";
                var sequenceOrder = fields.Length >= 5 && int.TryParse(fields[4], out var savedOrder) ? savedOrder : 0;
                // Grouped lines with no saved positive order are numbered by their appearance
                // within the group; for example, two such lines in group g become orders 1 and 2.
                if (!string.IsNullOrWhiteSpace(sequenceGroup) && sequenceOrder <= 0)
                {
                    sequenceOrderByGroup.TryGetValue(sequenceGroup, out sequenceOrder);
                    sequenceOrder++;
                    sequenceOrderByGroup[sequenceGroup] = sequenceOrder;
                }
                var contentCount = ContentElementStore.Count(ContentElementStore.Read(folder));
                // One signature per room, so a reservation to three rooms needs three history
                // results before it counts as done.
                var signatures = ScheduleKey.ForEachRoom(scheduledAt, folder, chatRoom);
                var results = signatures.Select(signature => history.TryGetValue(signature, out var result) ? result : null)
                    .Where(result => result is not null).Select(result => result!).ToList();
                var hasResult = results.Count > 0;
                var roomResultsMatch = results.Count == signatures.Count;
                // No result yet gives processing when the time has passed and reserved when it is
                // still ahead. Some rooms missing gives a partial count such as 2/3. All rooms
                // present shows the last result when every one was sent, otherwise the first
                // failing result.
                var status = results.Count == 0
                    ? scheduledAt < DateTime.Now ? "발송 처리 중" : "예약됨"
                    : results.Count < signatures.Count ? $"일부 완료 ({results.Count}/{signatures.Count})"
                    : results.All(result => result.Result == "발송됨") ? results[^1].DisplayStatus
                    : results.First(result => result.Result != "발송됨").DisplayStatus;
                // The chain suffix is appended after the status, so the prefix tests in
                // ApplyScheduleFilter still match.
                if (!string.IsNullOrWhiteSpace(sequenceGroup)) status += " · 연속 발송";
                var detail = hasResult
                    ? string.Join("\n", results.Select(result => result.ChatRoom + ": " + result.Detail))
                    : null;
                // The flag passed as roomResultsMatch marks a row finished only when every room
                // has a result; that row is then not counted as pending.
                _allSchedules.Add(new ScheduleItem(scheduledAt, folder, DisplayTitle(folder),
                    chatRoom, sequenceGroup, "없음", contentCount.images, contentCount.texts.ToString(System.Globalization.CultureInfo.InvariantCulture), status, roomResultsMatch,
                    roomResultsMatch ? results[^1].ResultAt : null, sequenceOrder, detail));
                if (!roomResultsMatch) pendingCount++;
            }
        }

        // Results whose signature belongs to no reservation row become standalone finished rows
        // with no group and order 0.
        foreach (var result in history.Values.Where(result => !_allSchedules.Any(item => item.Signatures.Contains(result.Signature, StringComparer.OrdinalIgnoreCase))))
        {
            var contentCount = ContentElementStore.Count(ContentElementStore.Read(result.Folder));
            _allSchedules.Add(new ScheduleItem(result.ScheduledAt, result.Folder, DisplayTitle(result.Folder),
                result.ChatRoom, "", "없음", contentCount.images, contentCount.texts.ToString(System.Globalization.CultureInfo.InvariantCulture), result.DisplayStatus, true,
                result.ResultAt, 0, result.Detail));
        }

        // Pending counts reservation lines not fully resolved; the history figure is the number of
        // distinct signatures read.
        ScheduleCountText.Text = $"예약 {pendingCount}건 · 최근 이력 {history.Count}건";
        ApplyScheduleFilter();
    }

    /// <summary>
    /// The null guard covers calls made while InitializeComponent is still creating controls. Rows
    /// are chosen by status prefix for the current tab, then by the search terms. Active rows come
    /// first in time order, then history rows newest result first, since ticks are negated. For
    /// example, "일부 완료 (2/3) · 연속 발송" falls under the reserved tab.
    /// </summary>
    private void ApplyScheduleFilter()
    {
        if (EmptySchedulePanel is null) return;
        var filtered = _allSchedules.Where(item => _historyFilter switch
        {
            "예약중" => item.Status.StartsWith("예약됨", StringComparison.Ordinal) || item.Status.StartsWith("발송 처리 중", StringComparison.Ordinal) || item.Status.StartsWith("일부 완료", StringComparison.Ordinal),
            "발송완료" => item.Status.StartsWith("발송됨", StringComparison.Ordinal),
            "발송실패" => item.Status.StartsWith("발송 실패", StringComparison.Ordinal),
            "미발송" => item.Status.StartsWith("미발송", StringComparison.Ordinal),
            _ => true
        }).Where(item => MatchesSearch(item, HistorySearchBox?.Text)).OrderBy(item => item.IsHistory).ThenBy(item => item.IsHistory ? -item.ResultAt.Ticks : item.When.Ticks);
        Schedules.Clear();
        foreach (var item in filtered) Schedules.Add(item);
        EmptySchedulePanel.Visibility = Schedules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var isSearching = !string.IsNullOrWhiteSpace(HistorySearchBox?.Text);
        EmptyScheduleTitle.Text = isSearching ? "검색 결과가 없습니다" : "아직 예약·발송 이력이 없어요";
        EmptyScheduleDescription.Text = isSearching
            ? "다른 검색어나 필터를 사용해 보세요."
            : "왼쪽에서 파일과 시간을 선택해 첫 예약을 만들어 보세요.";
    }

    /// <summary>
    /// Splits the query on spaces, and every term must occur somewhere in the combined time, title,
    /// rooms, contents and status text, ignoring case in the current culture. An empty query
    /// matches all rows.
    /// </summary>
    private static bool MatchesSearch(ScheduleItem item, string? query)
    {
        var terms = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (terms.Length == 0) return true;
        var searchTarget = $"{item.DisplayTime} {item.Title} {item.ChatRoom} {item.ContentSummary} {item.Status}";
        return terms.All(term => searchTarget.Contains(term, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Drops the first 14 characters, which is the length of CreateJobFolder's "yyyyMMdd_HHmm_"
    /// prefix; a name of 14 characters or fewer is returned whole.
    /// </summary>
    private static string DisplayTitle(string folder)
    {
        var name = Path.GetFileName(folder);
        return name.Length > 14 ? name[14..] : name;
    }

    private static string ScheduleSignature(DateTime when, string folder, string chatRoom) => ScheduleKey.For(when, folder, chatRoom);

    /// <summary>
    /// A queue bounded at MaxRecentHistoryRows keeps only the newest lines while streaming the
    /// file. Lines with fewer than six fields or unparsable times are skipped. A later line with
    /// the same signature overwrites an earlier one, so each key holds the newest result, and keys
    /// ignore case to match the comparisons elsewhere.
    /// </summary>
    private Dictionary<string, SendHistoryItem> ReadSendHistory()
    {
        var result = new Dictionary<string, SendHistoryItem>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(SendHistoryFile)) return result;

        // 파일 전체를 메모리에 올리지 않고 최근 MaxRecentHistoryRows건만 유지한다.
        var queue = new Queue<string>(MaxRecentHistoryRows);
        foreach (var line in File.ReadLines(SendHistoryFile, Encoding.UTF8))
        {
            if (queue.Count == MaxRecentHistoryRows) queue.Dequeue();
            queue.Enqueue(line);
        }

        foreach (var line in queue)
        {
            var fields = line.Split('|', StringSplitOptions.TrimEntries);
            if (fields.Length >= 6 &&
                DateTime.TryParseExact(fields[0], "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var resultAt) &&
                DateTime.TryParseExact(fields[2], "yyyyMMddHHmmss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var scheduledAt))
            {
                var item = new SendHistoryItem(resultAt, fields[1], scheduledAt, fields[3], fields[4], fields[5]);
                result[item.Signature] = item;
            }
        }
        return result;
    }

    /// <summary>
    /// Writes only active rows, ordered by time, with ungrouped rows first at equal times, then by
    /// group and order, so chained members follow their leader. The format is the one LoadSchedules
    /// parses. The reload replaces every ScheduleItem, so references held from before this call no
    /// longer appear in the lists.
    /// </summary>
    private void SaveSchedules()
    {
        var activeLines = _allSchedules.Where(item => !item.IsHistory)
            .OrderBy(x => x.When)
            .ThenBy(x => x.IsSequential ? 1 : 0)
            .ThenBy(x => x.SequenceGroup, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.SequenceOrder)
            .Select(x => $"{x.When:yyyy'-'MM'-'dd HH:mm:ss} | {x.Folder} | {x.ChatRoom}" +
                (string.IsNullOrWhiteSpace(x.SequenceGroup) ? "" : $" | {x.SequenceGroup} | {x.SequenceOrder}"));
        WriteText(ScheduleFile, string.Join(Environment.NewLine, activeLines));
        LoadSchedules();
    }

    /// <summary>
    /// Resets the editor to a new reservation: no folder, no chain, the last used rooms and a send
    /// time ten minutes from now.
    /// </summary>
    private void ClearEditor()
    {
        _editingFolder = null;
        _pendingSequenceLeaderFolder = null;
        ContentElements.Clear();
        TitleBox.Text = "";
        ChatRoomBox.Text = RoomList.ToInput(_chatRoom);
        SequenceGroupBox.Text = "";
        _editingSequenceOrder = 0;
        SetScheduledTime(DateTime.Now.AddMinutes(10));
        SaveButton.Content = "예약 저장";
        RefreshElements();
    }

    /// <summary>
    /// Parses and validates the room box through RoomList; the joined room string is produced only
    /// when validation passes and is empty otherwise.
    /// </summary>
    private bool TryReadChatRooms(out List<string> rooms, out string chatRoom, out string? error)
    {
        rooms = RoomList.Parse(ChatRoomBox.Text);
        error = RoomList.ValidateInput(ChatRoomBox.Text);
        chatRoom = error is null ? RoomList.Join(rooms) : "";
        return error is null;
    }

    /// <summary>
    /// The room summary is refreshed here as well, because its time estimate depends on the element
    /// list.
    /// </summary>
    private void RefreshElements()
    {
        ElementCountText.Text = $" · {ContentElements.Count}개";
        EmptyElementsText.Visibility = ContentElements.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateChatRoomSummary();
    }

    private void ChatRoomBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateChatRoomSummary();

    private void UpdateChatRoomSummary()
    {
        // TextChanged can fire while InitializeComponent is still running, before these controls
        // exist.
        if (ChatRoomCountText is null || ChatRoomBox is null) return;
        var rooms = RoomList.Parse(ChatRoomBox.Text);
        if (rooms.Count == 0) { ChatRoomCountText.Text = ""; return; }

        var seconds = EstimateSendSeconds(rooms.Count, ContentElements);
        ChatRoomCountText.Text = rooms.Count == 1 ? $"1곳 · 약 {seconds}초" : $"{rooms.Count}곳 · 약 {seconds}초 (순서대로)";
    }

    /// <summary>
    /// Each room costs 8 seconds, each image inside an image element 3, and each text element 4.
    /// For example, two rooms with one element of three images and one text element give 2 × (8 + 9
    /// + 4) = 42 seconds.
    /// </summary>
    private static int EstimateSendSeconds(int roomCount, IEnumerable<SendContentElement> elements)
    {
        var list = elements.ToList();
        // 채팅방 하나당 전환·확인 8초, 이미지 한 장 3초, 문구 하나 4초로 어림한다.
        var images = list.Where(element => element.Type == ContentElementType.Image).Sum(element => element.ImagePaths.Count);
        var texts = list.Count(element => element.Type == ContentElementType.Text);
        return roomCount * (8 + images * 3 + texts * 4);
    }

    /// <summary>
    /// Same formula as EstimateSendSeconds, applied to the counts stored on a saved row.
    /// </summary>
    private static int EstimatedSeconds(ScheduleItem item) => item.RoomCount * (8 + item.ImageCount * 3 + item.TextCount * 4);

    /// <summary>
    /// Two sends overlap when their intervals [start, start + estimate) intersect; history rows and
    /// the folder being edited are excluded. For example, a 42-second send at 10:00:00 overlaps a
    /// row at 10:00:30 but not one at 10:00:42. The result is sorted so the earliest conflict comes
    /// first.
    /// </summary>
    private List<ScheduleItem> FindOverlappingSchedules(DateTime when, int seconds, string? excludeFolder) =>
        _allSchedules.Where(item => !item.IsHistory
            && (excludeFolder is null || !item.Folder.Equals(excludeFolder, StringComparison.OrdinalIgnoreCase))
            && item.When < when.AddSeconds(seconds) && when < item.When.AddSeconds(EstimatedSeconds(item)))
            .OrderBy(item => item.When).ToList();

    /// <summary>
    /// Loading a reservation drops any pending chain leader, so a half-started chain is abandoned.
    /// </summary>
    private void LoadToEditor(ScheduleItem item)
    {
        _editingFolder = item.Folder;
        _pendingSequenceLeaderFolder = null;
        ContentElements.Clear();
        foreach (var element in ContentElementStore.Read(item.Folder)) ContentElements.Add(element);
        TitleBox.Text = item.Title;
        ChatRoomBox.Text = RoomList.ToInput(item.ChatRoom);
        SequenceGroupBox.Text = item.SequenceGroup;
        _editingSequenceOrder = item.SequenceOrder;
        SetScheduledTime(item.When);
        SaveButton.Content = "변경 저장";
        StatusText.Text = "선택한 예약을 수정하고 있습니다.";
        RefreshElements();
    }

    /// <summary>
    /// Returns null unless a date, an hour and a minute are all selected; seconds are always zero.
    /// </summary>
    private DateTime? ReadScheduledTime()
    {
        return SendDate.SelectedDate is { } date &&
               int.TryParse(HourBox.SelectedItem?.ToString(), out var hour) &&
               int.TryParse(MinuteBox.SelectedItem?.ToString(), out var minute)
            ? date.Date.AddHours(hour).AddMinutes(minute)
            : null;
    }

    /// <summary>
    /// Seconds and milliseconds are stripped so the value matches the minute resolution of the
    /// boxes. For example, 14:07:45 selects 14 and 07.
    /// </summary>
    private void SetScheduledTime(DateTime value)
    {
        var normalized = value.AddSeconds(-value.Second).AddMilliseconds(-value.Millisecond);
        SendDate.SelectedDate = normalized.Date;
        HourBox.SelectedItem = normalized.Hour.ToString("D2");
        MinuteBox.SelectedItem = normalized.Minute.ToString("D2");
    }

    /// <summary>
    /// Folder name is the minute stamp plus the sanitized title; when the name is taken, _2, _3 and
    /// so on are appended until a free name is found.
    /// </summary>
    private string CreateJobFolder(string title, DateTime when)
    {
        var baseName = $"{when:yyyyMMdd_HHmm}_{SafeName(title)}";
        var folder = Path.Combine(JobsRoot, baseName);
        var number = 2;
        while (Directory.Exists(folder)) folder = Path.Combine(JobsRoot, $"{baseName}_{number++}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// When the title is empty it is filled from the new element: the first non-empty text line, or
    /// the first image's file name.
    /// </summary>
    private void AddElement_Click(object sender, RoutedEventArgs e)
    {
        var window = new ContentElementWindow { Owner = this };
        if (window.ShowDialog() != true || window.Result is null) return;
        ContentElements.Add(window.Result);
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
            TitleBox.Text = window.Result.Type == ContentElementType.Text
                ? window.Result.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "메시지 발송"
                : Path.GetFileNameWithoutExtension(window.Result.ImagePaths[0]);
        RefreshElements();
    }

    private bool _isImportingProduct;

    /// <summary>
    /// The flag blocks a second import. A silent refresh runs first so the access token is current,
    /// and company membership is checked again afterwards. Replacing a non-empty editor needs
    /// confirmation, and the menu is disabled during the import and restored in finally.
    /// </summary>
    private async void RecentProducts_Click(object sender, RoutedEventArgs e)
    {
        if (_isImportingProduct || !IsCompanyAccount(_authSession)) return;
        await RefreshAuthorizationAsync(silent: true);
        if (!IsCompanyAccount(_authSession) || _authSession is not { } session)
        {
            NoticeDialog.Show("최근 상품 조회는 주문비서 회사에 연결된 계정에서만 사용할 수 있습니다. 계정 연결 상태를 확인해 주세요.",
                "최근 상품 가져오기", icon: MessageBoxImage.Information);
            return;
        }

        var picker = new RecentProductsWindow(_productService, session.AccessToken) { Owner = this };
        if (picker.ShowDialog() != true || picker.SelectedProduct is null) return;
        if (ContentElements.Count > 0 || !string.IsNullOrWhiteSpace(TitleBox.Text))
        {
            var replace = NoticeDialog.Show("현재 작성 중인 제목과 발송 요소를 선택한 상품 정보로 바꿉니다. 계속할까요?",
                "상품 가져오기", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (replace != MessageBoxResult.Yes) return;
        }

        _isImportingProduct = true;
        UpdateAuthorizationMenu();
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var import = await _productService.ImportProductAsync(picker.SelectedProduct);
            if (!import.Success || import.Product is null)
            {
                NoticeDialog.Show(import.ErrorMessage ?? "상품 정보를 가져오지 못했습니다. 잠시 후 다시 시도해 주세요.",
                    "상품 가져오기", icon: MessageBoxImage.Warning);
                return;
            }

            ContentElements.Clear();
            // Replaces every editor element with those built from the product, passing the user's
            // product URL base.
            foreach (var element in import.Product.BuildSendElements(session.User?.ProductUrlBase)) ContentElements.Add(element);
            TitleBox.Text = import.Product.Product.Name;
            RefreshElements();
            StatusText.Text = $"‘{import.Product.Product.Name}’ 상품 정보를 가져왔습니다. 이미지와 상품 정보는 이 PC에 복사되어 예약 발송에 사용됩니다.";
        }
        catch (Exception error) when (error is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            NoticeDialog.Show("상품 정보를 PC에 저장하지 못했습니다. 잠시 후 다시 시도해 주세요.",
                "상품 가져오기", icon: MessageBoxImage.Warning);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            _isImportingProduct = false;
            UpdateAuthorizationMenu();
        }
    }

    /// <summary>
    /// The index is taken before the dialog so the edited copy replaces the element in place and
    /// stays selected.
    /// </summary>
    private void EditElement_Click(object sender, RoutedEventArgs e)
    {
        if (ElementsList.SelectedItem is not SendContentElement element) return;
        var index = ContentElements.IndexOf(element);
        var window = new ContentElementWindow(element) { Owner = this };
        if (window.ShowDialog() != true || window.Result is null) return;
        ContentElements[index] = window.Result;
        ElementsList.SelectedIndex = index;
        RefreshElements();
    }

    private void MoveElementUp_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the list row's element; a button without one is ignored.
        if (sender is not FrameworkElement { DataContext: SendContentElement element }) return;
        var index = ContentElements.IndexOf(element);
        if (index > 0) ContentElements.Move(index, index - 1);
    }

    private void MoveElementDown_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SendContentElement element }) return;
        var index = ContentElements.IndexOf(element);
        if (index >= 0 && index < ContentElements.Count - 1) ContentElements.Move(index, index + 1);
    }

    private void RemoveElement_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SendContentElement element }) return;
        ContentElements.Remove(element);
        RefreshElements();
    }

    private void ClearEditor_Click(object sender, RoutedEventArgs e) => ClearEditor();
    private void MenuNewReservation_Click(object sender, RoutedEventArgs e)
    {
        ClearEditor();
        StatusText.Text = "새 예약을 작성합니다.";
    }
    private void MenuExit_Click(object sender, RoutedEventArgs e) => Close();

    private void OrderbeeConnection_Click(object sender, RoutedEventArgs e) => ShowAuthorizationDialog();

    private void AccountInfo_Click(object sender, RoutedEventArgs e)
    {
        if (_authSession is not null) new AccountInfoWindow(_authSession) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// An open session is brought to front instead of started again. After consent the current
    /// session is captured, and once the server call returns the start is abandoned unless
    /// authorization is still ready with that same session, so a disconnect during the request
    /// prevents the start. Start failures are reported from the exception message.
    /// </summary>
    private async void RemoteSupport_Click(object sender, RoutedEventArgs e)
    {
        if (!IsCompanyAccount(_authSession)) return;
        if (_remoteSupport.State == SupportState.Running && _remoteSupportWindow is not null)
        {
            _remoteSupportWindow.Activate();
            return;
        }

        var consent = NoticeDialog.Show(
            "원격지원을 시작하면 상담원이 이 컴퓨터 화면을 보고 마우스와 키보드를 조작할 수 있습니다.\n\n" +
            "개인정보·통장·결제 화면은 미리 닫아 주세요. 원격지원 창에서 언제든 즉시 종료할 수 있습니다.\n\n" +
            "원격지원을 시작할까요?", "원격지원 시작", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (consent != MessageBoxResult.Yes) return;

        var authorizedSession = _authSession;
        if (authorizedSession is null) return;
        var prepared = await _authService.CreateRemoteSupportSessionAsync(authorizedSession.AccessToken, Environment.MachineName);
        if (!prepared.Success || prepared.Session is null)
        {
            NoticeDialog.Show(prepared.ErrorMessage ?? "원격지원 세션을 만들지 못했습니다. 잠시 후 다시 시도해 주세요.",
                "원격지원 실행 실패", icon: MessageBoxImage.Warning);
            return;
        }
        if (!_authorizationReady || _authSession != authorizedSession) return;

        try
        {
            _remoteSupport.Start(prepared.Session);
            ShowRemoteSupportWindow(prepared.Session);
            StatusText.Text = "원격지원을 시작했습니다. 지원 코드를 상담원에게 알려주세요.";
        }
        catch (Exception ex)
        {
            NoticeDialog.Show("원격지원을 시작하지 못했습니다.\n\n" + ex.Message + "\n\n잠시 후 다시 시도해 주세요.",
                "원격지원 실행 실패", icon: MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The Closed handler acts only when this window is still the current one. StopRemoteSupport
    /// and CloseRemoteSupportWindow clear the field before closing, so closes made in code skip it,
    /// and only a user close stops the service here.
    /// </summary>
    private void ShowRemoteSupportWindow(RemoteSupportSession session)
    {
        var window = new RemoteSupportWindow(session.Room, session.ExpiresAt) { Owner = this };
        _remoteSupportWindow = window;
        window.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_remoteSupportWindow, window)) return;
            _remoteSupportWindow = null;
            _remoteSupportTimer.Stop();
            _remoteSupport.Stop();
            StatusText.Text = "원격지원을 종료했습니다. 화면 공유와 원격 조작이 중단되었습니다.";
        };
        window.Show();
        _remoteSupportTimer.Start();
        UpdateRemoteSupportRemaining();
    }

    /// <summary>
    /// Stops the countdown, closes the window and ends the service, in that order.
    /// </summary>
    private void StopRemoteSupport(string? status = null)
    {
        _remoteSupportTimer.Stop();
        var window = _remoteSupportWindow;
        _remoteSupportWindow = null;
        window?.Close();
        _remoteSupport.Stop();
        if (!string.IsNullOrWhiteSpace(status)) StatusText.Text = status;
    }

    /// <summary>
    /// Closes the window without stopping the service; used from the service's Stopped and Expired
    /// events, after the session has already ended.
    /// </summary>
    private void CloseRemoteSupportWindow(string status)
    {
        _remoteSupportTimer.Stop();
        var window = _remoteSupportWindow;
        _remoteSupportWindow = null;
        window?.Close();
        StatusText.Text = status;
    }

    /// <summary>
    /// Stops the timer when no session is running or no expiry is known, ends the session locally
    /// once the expiry passes, and otherwise shows the remaining time.
    /// </summary>
    private void UpdateRemoteSupportRemaining()
    {
        if (_remoteSupport.State != SupportState.Running || _remoteSupport.ExpiresAt is not { } expiresAt)
        {
            _remoteSupportTimer.Stop();
            return;
        }

        var remaining = expiresAt - DateTimeOffset.Now;
        if (remaining <= TimeSpan.Zero)
        {
            StopRemoteSupport("원격지원 시간이 만료되어 연결을 종료했습니다.");
            return;
        }

        _remoteSupportWindow?.UpdateRemaining(remaining);
    }

    /// <summary>
    /// Stops the helper and remote support, turns the send switch off, clears the stored session,
    /// and writes a config without a permit. Reservations, job folders and history stay.
    /// </summary>
    private void OrderbeeDisconnect_Click(object sender, RoutedEventArgs e)
    {
        var result = NoticeDialog.Show("계정 연결을 해제할까요?\n\n이 PC에 저장된 로그인 정보만 삭제됩니다. 예약·작업 보관함·발송 이력은 그대로 유지됩니다.",
            "계정 연결 해제", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        StopAgent();
        StopRemoteSupport(null);
        _enableSend = false;
        SaveSettings();
        _authService.ClearSession();
        _authSession = null;
        _authorizationReady = false;
        _lastAuthorizationFailure = null;
        _authHeartbeatTimer.Stop();
        WriteMacroConfig();
        UpdateAuthorizationMenu();
        StatusText.Text = "계정 연결을 해제했습니다. 예약과 발송 이력은 보관됩니다.";
    }

    private void MenuAbout_Click(object sender, RoutedEventArgs e) => new AboutWindow(AppVersion) { Owner = this }.ShowDialog();
    private void MenuFavorites_Click(object sender, RoutedEventArgs e) => new FavoriteManagerWindow { Owner = this }.ShowDialog();
    private void MenuHelp_Click(object sender, RoutedEventArgs e)
    {
        NoticeDialog.Show("""
            1. 보낼 채팅방, 제목, 발송 일시를 입력합니다. 채팅방은 여러 곳을 한 줄에 하나씩 넣으면 순서대로 보냅니다.
            2. 발송 요소에 이미지 또는 텍스트를 원하는 순서로 추가합니다. 자주 쓰는 이미지·문구는 요소 추가 창에서 상용구로 저장해 두고 불러올 수 있습니다.
            3. 메뉴 > 계정에서 계정을 연결하거나 7일 체험을 시작합니다.
            4. 예약 저장 후 자동발송을 켭니다.
            5. 발송 시 카카오톡에서 지정한 채팅방을 자동으로 찾습니다.
            """, "사용 방법", icon: MessageBoxImage.Information);
    }

    /// <summary>
    /// Needs a selected active reservation not more than a minute in the past. The new message
    /// joins the selected row's group, or a new "seq-" group named by a GUID. A row without a group
    /// becomes the pending leader and the new message gets order 2; otherwise it gets the group's
    /// highest order plus one, so orders 1, 2, 3 give 4.
    /// </summary>
    private void CreateSequentialReservation_Click(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission(automaticSending: false)) return;
        if (ScheduleGrid.SelectedItem is not ScheduleItem selected || selected.IsHistory)
        {
            NoticeDialog.Show("먼저 오른쪽 목록에서 이어서 보낼 예약을 선택하세요.", "연속 메시지 예약");
            return;
        }
        if (selected.When < DateTime.Now.AddMinutes(-1))
        {
            NoticeDialog.Show("이미 지난 예약에는 연속 메시지를 추가할 수 없습니다.", "연속 메시지 예약");
            return;
        }

        var group = string.IsNullOrWhiteSpace(selected.SequenceGroup) ? $"seq-{Guid.NewGuid():N}" : selected.SequenceGroup;
        _pendingSequenceLeaderFolder = string.IsNullOrWhiteSpace(selected.SequenceGroup) ? selected.Folder : null;
        var order = _pendingSequenceLeaderFolder is null
            ? _allSchedules.Where(item => item.SequenceGroup.Equals(group, StringComparison.OrdinalIgnoreCase)).Select(item => item.SequenceOrder).DefaultIfEmpty(0).Max() + 1
            : 2;
        _editingFolder = null;
        ContentElements.Clear();
        TitleBox.Text = "";
        // The follower copies the leader's rooms and time; the status text gives a two-second gap,
        // matching GroupedDelaySeconds=2 in the helper config.
        ChatRoomBox.Text = selected.ChatRoom;
        SequenceGroupBox.Text = group;
        _editingSequenceOrder = order;
        SetScheduledTime(selected.When);
        SaveButton.Content = "연속 저장";
        StatusText.Text = $"‘{selected.Title}’ 발송이 끝난 2초 뒤 이어 보낼 {order}번째 메시지를 작성합니다.";
        RefreshElements();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        LoadSchedules();
        StatusText.Text = "예약 및 발송 이력을 새로 읽었습니다.";
    }

    private void HistoryTab_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag string becomes the filter, so tags must match the cases in
        // ApplyScheduleFilter.
        if (sender is not Button { Tag: string filter }) return;
        _historyFilter = filter;
        UpdateHistoryTabs();
        ApplyScheduleFilter();
    }

    private void UpdateHistoryTabs()
    {
        // "전체보기" matches no case in ApplyScheduleFilter and therefore shows every row.
        foreach (var (button, value) in new[] { (HistoryTabReserved, "예약중"), (HistoryTabCompleted, "발송완료"), (HistoryTabFailed, "발송실패"), (HistoryTabUnsent, "미발송"), (HistoryTabAll, "전체보기") })
        {
            var selected = value == _historyFilter;
            button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(selected ? "#0066D6" : "#FFFFFF"));
            button.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(selected ? "#0066D6" : "#B8C4D3"));
            button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(selected ? "#FFFFFF" : "#334155"));
        }
    }

    private void HistorySearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (HistorySearchHint is not null)
            HistorySearchHint.Visibility = string.IsNullOrEmpty(HistorySearchBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        ApplyScheduleFilter();
    }

    private void ClearHistorySearch_Click(object sender, RoutedEventArgs e)
    {
        HistorySearchBox.Clear();
        HistorySearchBox.Focus();
    }

    private void QuickTime_Click(object sender, RoutedEventArgs e)
        => SetScheduledTime(DateTime.Now.AddMinutes(int.Parse(((Button)sender).Tag.ToString()!)));

    /// <summary>
    /// Truncates to the hour and adds one, so 14:37 gives 15:00 and 23:10 rolls over to 00:00 of
    /// the next day.
    /// </summary>
    private void NextHour_Click(object sender, RoutedEventArgs e)
    {
        var now = DateTime.Now;
        SetScheduledTime(new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(1));
    }

    /// <summary>
    /// Duplicating needs exactly one selected row, and chaining an active row not more than a
    /// minute old. Selecting an active row loads it into the editor and replaces any unsaved edits;
    /// history rows only show a notice.
    /// </summary>
    private void ScheduleGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        DuplicateSelectionButton.IsEnabled = ScheduleGrid.SelectedItems.Count == 1;
        if (ScheduleGrid.SelectedItem is not ScheduleItem item)
        {
            SequentialReservationButton.IsEnabled = false;
            return;
        }

        SequentialReservationButton.IsEnabled = !item.IsHistory && item.When >= DateTime.Now.AddMinutes(-1);
        if (item.IsHistory)
        {
            StatusText.Text = "발송 이력입니다. 결과만 확인할 수 있으며 수정·취소할 수 없습니다.";
            return;
        }
        LoadToEditor(item);
    }

    /// <summary>
    /// Last clicked row and tick, used to detect a double click by hand because the handler also
    /// sees presses already handled.
    /// </summary>
    private ScheduleItem? _lastScheduleClickItem;
    private long _lastScheduleClickTick;
    private const int DoubleClickThresholdMilliseconds = 500;

    /// <summary>
    /// Walks up from the hit element to its row. A press counts as the second click only on the
    /// same row object within 500 ms, and the state is then reset so a third click starts over.
    /// Only a double click is marked handled, so single clicks still select rows; the detail window
    /// receives save, test-send and duplicate callbacks.
    /// </summary>
    private void ScheduleGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var hitTarget = ScheduleGrid.InputHitTest(e.GetPosition(ScheduleGrid)) as DependencyObject;
        while (hitTarget is not null && hitTarget is not DataGridRow)
            hitTarget = System.Windows.Media.VisualTreeHelper.GetParent(hitTarget);
        if (hitTarget is not DataGridRow { Item: ScheduleItem item }) return;
        var now = Environment.TickCount64;
        var firstClickArrived = _lastScheduleClickItem != null
            && ReferenceEquals(_lastScheduleClickItem, item)
            && now - _lastScheduleClickTick <= DoubleClickThresholdMilliseconds;
        _lastScheduleClickItem = item;
        _lastScheduleClickTick = now;
        if (!firstClickArrived) return;
        _lastScheduleClickItem = null;
        _lastScheduleClickTick = 0;
        var canEdit = IsEditableReservation(item);
        var detail = new ScheduleDetailWindow(item, ContentElementStore.Read(item.Folder), canEdit)
        {
            Owner = this,
            SaveRequested = destination => SaveReservationFromDetail(item, destination),
            TestSendRequested = SendDetailInFiveSeconds,
            DuplicateRequested = DuplicateDetailToEditor
        };
        e.Handled = true;
        if (detail.ShowDialog() != true) return;
        // Saving from the detail window reloads the list and replaces every ScheduleItem. The
        // saved reservation is therefore found again by the folder it was saved to rather than
        // through the old item.
        var selected = Schedules.FirstOrDefault(entry => !entry.IsHistory && entry.Folder.Equals(_editingFolder, StringComparison.OrdinalIgnoreCase));
        if (selected is not null)
        {
            ScheduleGrid.SelectedItem = selected;
            ScheduleGrid.ScrollIntoView(selected);
            LoadToEditor(selected);
        }
        StatusText.Text = $"‘{detail.ReservationTitle}’ 예약 상세 내용을 저장했습니다.";
    }

    private void DuplicateSelected_Click(object sender, RoutedEventArgs e)
    {
        // Exactly one distinct row must be selected; its content is read back from its folder.
        var selected = ScheduleGrid.SelectedItems.Cast<ScheduleItem>().Distinct().ToList();
        if (selected.Count != 1)
        {
            NoticeDialog.Show("복제할 항목을 하나만 선택하세요.", "선택 항목 복제", icon: MessageBoxImage.Information);
            return;
        }

        var item = selected[0];
        DuplicateToEditor(item.Title, item.ChatRoom, item.When, ContentElementStore.Read(item.Folder));
    }

    private bool DuplicateDetailToEditor(ScheduleDetailWindow detail) => DuplicateToEditor(
        detail.ReservationTitle, detail.ChatRoom, detail.ScheduledAt, detail.ContentElements);

    /// <summary>
    /// Keeps text elements with content and image elements with at least one existing file, cloned
    /// so edits do not touch the source. Chain state is cleared so the copy is an unchained new
    /// reservation. The source time is kept only when more than a minute ahead, otherwise ten
    /// minutes from now. Returns false when nothing could be copied.
    /// </summary>
    private bool DuplicateToEditor(string sourceTitle, string sourceChatRoom,
        DateTime? sourceScheduledAt, IEnumerable<SendContentElement> sourceElements)
    {
        var clonedElements = sourceElements
            .Where(element => element.Type == ContentElementType.Text
                ? !string.IsNullOrWhiteSpace(element.Text)
                : element.ImagePaths.Any(File.Exists))
            .Select(element => element.Clone()).ToList();
        if (clonedElements.Count == 0)
        {
            NoticeDialog.Show("복제할 발송 요소를 찾을 수 없습니다.\n작업 보관함에서 원본 파일이 삭제되었는지 확인하세요.",
                "항목을 복제할 수 없음", icon: MessageBoxImage.Information);
            return false;
        }

        _editingFolder = null;
        _pendingSequenceLeaderFolder = null;
        _editingSequenceOrder = 0;
        SequenceGroupBox.Text = "";
        ContentElements.Clear();
        foreach (var element in clonedElements) ContentElements.Add(element);

        TitleBox.Text = string.IsNullOrWhiteSpace(sourceTitle) ? "복제 예약" : $"{sourceTitle} 복사본";
        ChatRoomBox.Text = sourceChatRoom;
        SetScheduledTime(sourceScheduledAt is { } scheduledAt && scheduledAt > DateTime.Now.AddMinutes(1)
            ? scheduledAt
            : DateTime.Now.AddMinutes(10));
        SaveButton.Content = "예약 저장";
        RefreshElements();
        TitleBox.Focus();
        TitleBox.CaretIndex = TitleBox.Text.Length;
        StatusText.Text = "선택한 항목을 새 예약으로 복제했습니다. 발송 일시를 확인한 뒤 예약 저장을 누르세요.";
        return true;
    }

    /// <summary>
    /// Requires the auto-send right. The room must be non-empty and free of '|' because it becomes
    /// a field of a pipe-separated line. The send time is taken after the confirmation, so the five
    /// seconds count from the user's answer.
    /// </summary>
    private bool SendDetailInFiveSeconds(ScheduleDetailWindow detail)
    {
        if (!RequirePermission(automaticSending: true)) return false;

        var chatRoom = detail.ChatRoom;
        if (string.IsNullOrWhiteSpace(chatRoom) || chatRoom.Contains('|'))
        {
            NoticeDialog.Show("보낼 채팅방 이름을 확인하세요.", "입력 확인");
            return false;
        }

        var elements = detail.ContentElements
            .Where(element => element.Type == ContentElementType.Text
                ? !string.IsNullOrWhiteSpace(element.Text)
                : element.ImagePaths.Any(File.Exists))
            .Select(element => element.Clone()).ToList();
        if (elements.Count == 0)
        {
            NoticeDialog.Show("테스트발송할 이미지 또는 텍스트 요소를 찾을 수 없습니다. 작업 보관함의 원본 파일을 확인하세요.",
                "테스트발송할 수 없음");
            return false;
        }

        var title = string.IsNullOrWhiteSpace(detail.ReservationTitle) ? "테스트 발송" : SafeName(detail.ReservationTitle + " 테스트");
        if (NoticeDialog.Show("현재 상세 내용으로 일회성 테스트발송을 준비합니다.\n\n" +
                $"계속하면 5초 뒤 ‘{chatRoom}’ 채팅방으로 발송됩니다.\n" +
                "원본 예약과 발송 이력은 변경되지 않습니다.\n\n계속할까요?",
                "테스트발송", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return false;

        var sentAt = DateTime.Now.AddSeconds(5);
        if (!QueueOneTimeSend(sentAt, title, chatRoom, elements)) return false;
        _chatRoom = chatRoom;
        SaveSettings();
        EnsureAgentForOneTimeSend();
        StatusText.Text = $"‘{title}’ 테스트발송을 준비했습니다. 발송 결과를 확인해 보세요.";
        ShowTestSendWindow(sentAt, chatRoom);
        return true;
    }

    /// <summary>
    /// Creates the job folder, writes the elements, remembers the folder for cancellation, and
    /// appends one line ending in a line break. Any failure is reported, and false is returned.
    /// </summary>
    private bool QueueOneTimeSend(DateTime when, string title, string chatRoom, IReadOnlyCollection<SendContentElement> elements)
    {
        try
        {
            Directory.CreateDirectory(OneTimeJobsRoot);
            var folder = CreateOneTimeJobFolder(title, when);
            ContentElementStore.Write(folder, elements);
            _lastQueuedOneTimeFolder = folder;
            File.AppendAllText(
                OneTimeScheduleFile,
                $"{when:yyyy-MM-dd HH:mm:ss} | {folder} | {chatRoom}{Environment.NewLine}",
                new UTF8Encoding(false));
            return true;
        }
        catch (Exception error)
        {
            NoticeDialog.Show("테스트발송을 준비하지 못했습니다.\n" + error.Message, "테스트발송 실패");
            return false;
        }
    }

    // 마지막으로 준비한 일회성 발송 작업 폴더 경로. 취소 시 작업 보관함의 실제 폴더를 삭제할 때 사용한다.
    private string? _lastQueuedOneTimeFolder;

    /// <summary>
    /// The countdown dialog is modal. On cancel, lines whose middle field is the remembered folder,
    /// written as "| folder |" by QueueOneTimeSend, are removed, and then the folder is deleted.
    /// Only the most recently queued folder can be cancelled this way.
    /// </summary>
    private void ShowTestSendWindow(DateTime sentAt, string chatRoom)
    {
        var window = new TestSendWindow(sentAt, chatRoom) { Owner = this };
        window.ShowDialog();
        if (!window.IsCancelled) return;

        // 발송 전에 취소했으면 해당 폴더를 가리키는 줄을 모두 지우고 폴더도 삭제한다.
        var folder = _lastQueuedOneTimeFolder;
        try
        {
            if (!string.IsNullOrWhiteSpace(folder) && File.Exists(OneTimeScheduleFile))
            {
                var remaining = File.ReadLines(OneTimeScheduleFile, Encoding.UTF8)
                    .Where(line => !line.Contains("| " + folder + " |", StringComparison.OrdinalIgnoreCase));
                // Every kept line ends with a line break, so the next send appended to the file
                // starts a line of its own.
                WriteText(OneTimeScheduleFile, string.Concat(remaining.Select(line => line + Environment.NewLine)));
            }
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
            _lastQueuedOneTimeFolder = null;
            StatusText.Text = "테스트 발송을 취소했습니다.";
        }
        catch (Exception error)
        {
            NoticeDialog.Show("테스트 발송 취소 중 오류가 발생했습니다.\n" + error.Message, "취소 실패");
        }
    }

    /// <summary>
    /// Like CreateJobFolder but with seconds in the stamp, under the test-send folder, with the
    /// same numbered suffix on collision.
    /// </summary>
    private string CreateOneTimeJobFolder(string title, DateTime when)
    {
        var baseName = $"{when:yyyyMMdd_HHmmss}_{SafeName(title)}";
        var folder = Path.Combine(OneTimeJobsRoot, baseName);
        var number = 2;
        while (Directory.Exists(folder)) folder = Path.Combine(OneTimeJobsRoot, $"{baseName}_{number++}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The config is rewritten even when the helper already runs; StartAgent itself refuses when
    /// auto-send is not allowed.
    /// </summary>
    private void EnsureAgentForOneTimeSend()
    {
        WriteMacroConfig();
        if (!IsAgentRunning()) StartAgent(showDialog: false);
    }

    /// <summary>
    /// Selects the row under the right-click pointer so that context-menu commands act on it.
    /// </summary>
    private void ScheduleGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not DataGridRow)
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        if (source is not DataGridRow row) return;

        ScheduleGrid.SelectedItem = row.Item;
        row.Focus();
    }

    /// <summary>
    /// Rereads the history to catch a send that began after the list was loaded; a row that is no
    /// longer editable or has any room result is refused after reloading the list. The detail
    /// values are copied into the editor because SaveCurrentReservation reads its input from the
    /// editor controls.
    /// </summary>
    private bool SaveReservationFromDetail(ScheduleItem item, ScheduleDetailWindow detail)
    {
        if (!RequirePermission(automaticSending: false)) return false;

        var histories = ReadSendHistory();
        if (!IsEditableReservation(item) || item.Signatures.Any(histories.ContainsKey))
        {
            LoadSchedules();
            NoticeDialog.Show("이미 발송이 시작되었거나 완료된 예약은 수정할 수 없습니다.", "수정할 수 없음");
            return false;
        }
        if (detail.ScheduledAt is not { } scheduledAt) return false;

        _editingFolder = item.Folder;
        _editingSequenceOrder = item.SequenceOrder;
        ContentElements.Clear();
        foreach (var element in detail.ContentElements) ContentElements.Add(element.Clone());
        TitleBox.Text = detail.ReservationTitle;
        ChatRoomBox.Text = RoomList.ToInput(detail.ChatRoom);
        SequenceGroupBox.Text = item.SequenceGroup;
        SetScheduledTime(scheduledAt);
        RefreshElements();
        return SaveCurrentReservation(scheduledAt, createNew: false, out _, out _);
    }

    /// <summary>
    /// Editable means active, still in the future, and with a status that starts with "예약됨", which
    /// is set only when no room result exists.
    /// </summary>
    private static bool IsEditableReservation(ScheduleItem item) =>
        !item.IsHistory && item.When > DateTime.Now && item.Status.StartsWith("예약됨", StringComparison.Ordinal);

    /// <summary>
    /// Checks the right and the time, saves, then reselects the saved row and shows the
    /// confirmation or the auto-send-off warning.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission(automaticSending: false)) return;
        var when = ReadScheduledTime();
        if (when is null)
        {
            NoticeDialog.Show("발송 날짜와 시간을 선택하세요.", "입력 확인");
            return;
        }
        // Whether an edit was under way is captured before saving, because the save changes the
        // editor state. The saved edit is then found by the folder the save wrote.
        var wasEditing = _editingFolder;
        if (!SaveCurrentReservation(when.Value, createNew: false, out var title, out var chatRoom)) return;

        // 저장된 예약을 목록에서 찾아 선택하고 편집 영역에 다시 표시한다.
        var savedItem = wasEditing is not null
            ? Schedules.FirstOrDefault(item => item.Folder == _editingFolder)
            : Schedules.LastOrDefault(item => item.When == when.Value && item.Title == title && item.ChatRoom == chatRoom);
        if (savedItem is not null)
        {
            ScheduleGrid.SelectedItem = savedItem;
            ScheduleGrid.ScrollIntoView(savedItem);
            LoadToEditor(savedItem);
        }
        StatusText.Text = $"‘{title}’ 예약을 저장했습니다.";
        ShowReservationSavedNotice(when.Value, chatRoom);
    }

    /// <summary>
    /// A plain confirmation appears when sending is on or the warning is suppressed today.
    /// Otherwise the warning window can turn sending on, with the task discarded, or hide the
    /// warning until tomorrow.
    /// </summary>
    private void ShowReservationSavedNotice(DateTime scheduledAt, string chatRoom)
    {
        if (IsAutomaticSendingOn() || _skipAutoSendOffWarningDate == DateOnly.FromDateTime(DateTime.Today))
        {
            NoticeDialog.Show($"예약을 저장했습니다.\n{scheduledAt:yyyy년 MM월 dd일 HH:mm}\n채팅방: {chatRoom}", "저장 완료");
            return;
        }

        var warning = new AutoSendOffWarningWindow(scheduledAt, chatRoom) { Owner = this };
        warning.ShowDialog();
        if (warning.EnableAutoSendNow)
        {
            _ = EnableAutomaticSendingFromWarningAsync();
            return;
        }
        if (!warning.SuppressForToday) return;

        _skipAutoSendOffWarningDate = DateOnly.FromDateTime(DateTime.Today);
        SaveSettings();
        StatusText.Text = "자동발송 OFF 안내를 오늘은 다시 표시하지 않습니다.";
    }

    /// <summary>
    /// Same path as the toggle's enable branch, without its confirmation: the server check, then a
    /// helper restart so it reads the new config.
    /// </summary>
    private async Task EnableAutomaticSendingFromWarningAsync()
    {
        if (!RequirePermission(automaticSending: true)) return;
        await RefreshAuthorizationAsync(silent: true);
        if (!CanAutoSend())
        {
            NoticeDialog.Show("자동발송 권한을 확인하지 못했습니다. 계정 메뉴에서 연결 상태와 인터넷 연결을 확인하세요.",
                "자동발송 권한", icon: MessageBoxImage.Warning);
            return;
        }
        if (IsAgentRunning()) StopAgent();
        _enableSend = true;
        SaveSettings();
        StartAgent(showDialog: false);
        NoticeDialog.Show("자동발송을 켰습니다. 방금 저장한 예약을 포함해 발송 시간이 된 예약이 자동으로 전송됩니다.",
            "자동발송 켜짐", icon: MessageBoxImage.Information);
    }

    /// <summary>
    /// Queues the editor content as a one-time send five seconds after confirmation to every room
    /// entered, without adding a reservation row.
    /// </summary>
    private void SendInTenSeconds_Click(object sender, RoutedEventArgs e)
    {
        if (!RequirePermission(automaticSending: true)) return;
        if (!TryReadChatRooms(out var rooms, out var chatRoom, out var roomError))
        {
            NoticeDialog.Show(roomError, "입력 확인");
            return;
        }
        var elements = ContentElements
            .Where(element => element.Type == ContentElementType.Text
                ? !string.IsNullOrWhiteSpace(element.Text)
                : element.ImagePaths.Any(File.Exists))
            .Select(element => element.Clone()).ToList();
        if (elements.Count == 0)
        {
            NoticeDialog.Show("이미지 또는 텍스트 요소를 하나 이상 추가하세요.", "입력 확인");
            return;
        }
        if (NoticeDialog.Show($"현재 작성한 발송 요소를 목록 순서대로 5초 뒤 방 {rooms.Count}곳에 한 번만 보냅니다.\n" +
            "예약 목록에는 표시되지 않습니다.\n\n계속할까요?", "테스트 발송", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        var firstElement = elements[0];
        var typedTitle = firstElement.Type == ContentElementType.Text
            ? firstElement.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "테스트 발송"
            : Path.GetFileNameWithoutExtension(firstElement.ImagePaths.First(File.Exists));
        var title = string.IsNullOrWhiteSpace(TitleBox.Text) ? SafeName(typedTitle) : TitleBox.Text.Trim();
        var when = DateTime.Now.AddSeconds(5);
        if (!QueueOneTimeSend(when, title, chatRoom, elements)) return;
        _chatRoom = chatRoom;
        SaveSettings();
        EnsureAgentForOneTimeSend();
        StatusText.Text = $"‘{title}’ 테스트발송을 준비했습니다. 발송 결과를 확인해 보세요.";
        ShowTestSendWindow(when, chatRoom);
    }

    /// <summary>
    /// Validates rooms, group name, elements and time, then asks the user to confirm the room names
    /// and any time overlap. A snapshot of the list is taken before changing anything, so every
    /// failure restores the list exactly. Both callers in this class pass createNew as false.
    /// </summary>
    private bool SaveCurrentReservation(
        DateTime when, bool createNew, out string title, out string chatRoom)
    {
        title = "";
        chatRoom = "";
        if (!TryReadChatRooms(out var rooms, out chatRoom, out var roomError))
        {
            NoticeDialog.Show(roomError, "입력 확인");
            return false;
        }
        if (SequenceGroupBox.Text.Contains('|'))
        {
            NoticeDialog.Show("연속 그룹 이름에는 | 문자를 사용할 수 없습니다.", "입력 확인");
            return false;
        }
        var elements = ContentElements
            .Where(element => element.Type == ContentElementType.Text
                ? !string.IsNullOrWhiteSpace(element.Text)
                : element.ImagePaths.Any(File.Exists))
            .Select(element => element.Clone()).ToList();
        if (elements.Count == 0)
        {
            NoticeDialog.Show("이미지 또는 텍스트 요소를 하나 이상 추가하세요.", "입력 확인");
            return false;
        }
        // A one-minute grace accepts the current minute; for example at 14:07:40 a 14:07 time is
        // 40 seconds earlier and still accepted.
        if (when < DateTime.Now.AddMinutes(-1))
        {
            NoticeDialog.Show("현재 이후의 발송 날짜와 시간을 선택하세요.", "입력 확인");
            return false;
        }

        var firstElement = elements[0];
        var typedTitle = firstElement.Type == ContentElementType.Text
            ? firstElement.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "메시지 발송"
            : Path.GetFileNameWithoutExtension(firstElement.ImagePaths.First(File.Exists));
        title = string.IsNullOrWhiteSpace(TitleBox.Text) ? SafeName(typedTitle) : TitleBox.Text.Trim();

        // 방이 여러 개이면 그만큼 발송 시간이 길어져 예약이 겹칠 수 있다. 미리 알린다.
        var estimatedSeconds = EstimateSendSeconds(rooms.Count, elements);
        // 채팅방 이름은 잘못 입력해도 프로그램이 알려줄 수 없으니, 저장 전에 한 번 더 확인해 실수를 막는다.
        var roomSummary = string.Join("\n", rooms.Take(10).Select(room => "· " + room));
        // Only the first ten rooms are listed; the rest are summarised by count.
        if (rooms.Count > 10) roomSummary += $"\n· 외 {rooms.Count - 10}곳";
        if (NoticeDialog.Show($"저장할 예약의 채팅방 이름을 다시 확인해 주세요.\n\n{roomSummary}\n\n" +
            $"카카오톡 창 제목과 글자 하나까지 같아야 전송됩니다. 방 {rooms.Count}곳에 순서대로 보냅니다.",
            "채팅방 이름 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            StatusText.Text = "채팅방 이름을 확인하지 않아 예약을 저장하지 않았습니다.";
            return false;
        }

        // The edited reservation's own folder is excluded so it does not conflict with itself.
        var overlapping = FindOverlappingSchedules(when, estimatedSeconds, _editingFolder);
        if (overlapping.Count > 0)
        {
            var conflict = NoticeDialog.Show(
                $"같은 시간대에 예약 {overlapping.Count}건이 더 있습니다.\n\n" +
                $"· 이 예약: 방 {rooms.Count}곳 · 약 {estimatedSeconds}초\n" +
                $"· 앞 예약: {overlapping[0].Title} ({overlapping[0].DisplayTime}, {overlapping[0].RoomSummary})\n\n" +
                "한 건씩 순서대로 발송되므로 뒤 예약은 예정 시각보다 늦게 나갈 수 있습니다. 그대로 저장할까요?",
                "예약 시간 겹침", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (conflict != MessageBoxResult.Yes)
            {
                StatusText.Text = "예약 시간이 겹쳐 저장하지 않았습니다. 발송 일시를 조정해 보세요.";
                return false;
            }
        }
        _chatRoom = chatRoom;
        SaveSettings();
        var sequenceGroup = SequenceGroupBox.Text.Trim();
        // A failed save puts the whole list back, so follower times shifted with a moved leader
        // are rolled back too and memory matches the file again.
        var schedulesBeforeSave = _allSchedules.ToList();
        try
        {
            // An edit writes back into its own folder. A new reservation gets a new job folder, and
            // so does an edit that changes the title, because the list reads the title back from
            // the folder name.
            var folder = !createNew && _editingFolder is not null && DisplayTitle(_editingFolder) == SafeName(title) ? _editingFolder : CreateJobFolder(title, when);
            var editIndex = !createNew && _editingFolder is not null
                ? _allSchedules.FindIndex(item => item.Folder.Equals(_editingFolder, StringComparison.OrdinalIgnoreCase) && !item.IsHistory)
                : -1;
            var originalActive = editIndex >= 0 ? _allSchedules[editIndex] : null;
            // The leader is the active group member with the lowest order. Only moving the leader
            // shifts the other members by the same amount; for example, moving it from 10:00 to
            // 10:30 moves followers at 10:00 to 10:30.
            if (originalActive is not null && !string.IsNullOrWhiteSpace(sequenceGroup))
            {
                var wasLeader = originalActive.SequenceOrder == _allSchedules
                    .Where(item => !item.IsHistory && item.SequenceGroup.Equals(sequenceGroup, StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.SequenceOrder).DefaultIfEmpty(originalActive.SequenceOrder).Min();
                if (wasLeader && originalActive.When != when)
                    ShiftFollowingSequenceTimes(sequenceGroup, originalActive.Folder, when - originalActive.When);
            }
            // Content is written before the list changes; a later failure restores the list but
            // does not remove these files.
            ContentElementStore.Write(folder, elements);
            // Grouped rows get an order of at least 1; ungrouped rows get 0.
            var sequenceOrder = string.IsNullOrWhiteSpace(sequenceGroup) ? 0 : Math.Max(1, _editingSequenceOrder);
            var saved = new ScheduleItem(when, folder, title, chatRoom, sequenceGroup, "없음", ContentElementStore.Count(elements).images,
                ContentElementStore.Count(elements).texts.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "예약됨", false, null, sequenceOrder, null);
            var leaderIndex = -1;
            ScheduleItem? oldLeader = null;
            // The pending leader is rewritten as order 1 of the new group with its other fields
            // kept; a missing leader throws into the outer catch, which restores the snapshot.
            if (_pendingSequenceLeaderFolder is not null && !string.IsNullOrWhiteSpace(sequenceGroup))
            {
                leaderIndex = _allSchedules.FindIndex(item => !item.IsHistory && item.Folder.Equals(_pendingSequenceLeaderFolder, StringComparison.OrdinalIgnoreCase));
                if (leaderIndex < 0) throw new InvalidOperationException("연속 예약의 원본 예약을 찾을 수 없습니다. 목록을 새로고침한 뒤 다시 시도하세요.");
                oldLeader = _allSchedules[leaderIndex];
                _allSchedules[leaderIndex] = new ScheduleItem(oldLeader.When, oldLeader.Folder, oldLeader.Title, oldLeader.ChatRoom, sequenceGroup, oldLeader.CoverState, oldLeader.ImageCount, oldLeader.DescriptionState, oldLeader.Status, false, null, 1, null);
            }
            try
            {
                if (editIndex >= 0) _allSchedules[editIndex] = saved;
                else _allSchedules.Add(saved);
                SaveSchedules();
                _pendingSequenceLeaderFolder = null;
                // The editor goes on with the folder just written, which an edit of the title
                // changed.
                if (editIndex >= 0) _editingFolder = folder;
            }
            catch
            {
                if (editIndex >= 0 && originalActive is not null) _allSchedules[editIndex] = originalActive;
                else _allSchedules.Remove(saved);
                if (leaderIndex >= 0 && oldLeader is not null) _allSchedules[leaderIndex] = oldLeader;
                throw;
            }
            return true;
        }
        catch (Exception error)
        {
            _allSchedules.Clear();
            _allSchedules.AddRange(schedulesBeforeSave);
            NoticeDialog.Show("예약을 저장하지 못했습니다.\n" + error.Message, "저장 실패");
            return false;
        }
    }

    /// <summary>
    /// Removes the row and rewrites the file; the job folder remains on disk.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is not ScheduleItem item)
        {
            NoticeDialog.Show("취소할 예약을 선택하세요.", "예약 취소");
            return;
        }
        if (item.IsHistory)
        {
            NoticeDialog.Show("발송 이력은 취소할 수 없습니다.", "발송 이력");
            return;
        }
        var confirm = NoticeDialog.Show($"‘{item.Title}’ 예약을 취소할까요?\n파일 사본은 작업 보관함에 남아 있습니다.", "예약 취소", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        _allSchedules.Remove(item);
        SaveSchedules();
        ClearEditor();
        StatusText.Text = "예약을 취소했습니다.";
    }

    /// <summary>
    /// Every signature of every selected row is gathered. The matching history lines are deleted,
    /// and any row sharing one of those signatures is dropped from the list before the file is
    /// rewritten. Job folders remain.
    /// </summary>
    private void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        var selected = ScheduleGrid.SelectedItems.Cast<ScheduleItem>().Distinct().ToList();
        if (selected.Count == 0)
        {
            NoticeDialog.Show("삭제할 예약 또는 발송 이력을 선택하세요.", "선택 항목 삭제");
            return;
        }

        var activeCount = selected.Count(item => !item.IsHistory);
        var historyCount = selected.Count - activeCount;
        var parts = new[] { activeCount > 0 ? $"예약 {activeCount}건" : "", historyCount > 0 ? $"발송 이력 {historyCount}건" : "" }.Where(text => text.Length > 0);
        var confirm = NoticeDialog.Show(
            $"선택한 {string.Join(" · ", parts)}을 목록에서 삭제할까요?\n\n작업 보관함의 파일은 삭제되지 않습니다.",
            "선택 항목 일괄 삭제", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        var signatures = selected.SelectMany(item => item.Signatures).ToHashSet(StringComparer.OrdinalIgnoreCase);
        RemoveSendHistories(signatures);
        _allSchedules.RemoveAll(entry => entry.Signatures.Any(signatures.Contains));
        SaveSchedules();
        ClearEditor();
        StatusText.Text = $"선택한 {selected.Count}건을 삭제했습니다. 작업 파일은 보관됩니다.";
    }

    private void SelectAllSchedules_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.Items.Count == 0)
        {
            NoticeDialog.Show("선택할 예약 또는 발송 이력이 없습니다.", "전체 선택");
            return;
        }
        ScheduleGrid.Focus();
        ScheduleGrid.SelectAll();
        StatusText.Text = $"현재 목록의 {ScheduleGrid.SelectedItems.Count}건을 모두 선택했습니다.";
    }

    /// <summary>
    /// Lines with fewer than five fields or an unparsable scheduled time are kept as they are;
    /// other lines are dropped when the signature rebuilt from their time, folder and room is in
    /// the set.
    /// </summary>
    private void RemoveSendHistories(IReadOnlySet<string> signatures)
    {
        if (signatures.Count == 0 || !File.Exists(SendHistoryFile)) return;
        var retained = File.ReadLines(SendHistoryFile, Encoding.UTF8).Where(line =>
        {
            var fields = line.Split('|', StringSplitOptions.TrimEntries);
            return fields.Length < 5 || !DateTime.TryParseExact(fields[2], "yyyyMMddHHmmss",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var scheduledAt) ||
                !signatures.Contains(ScheduleSignature(scheduledAt, fields[3], fields[4]));
        });
        // The helper appends its results after the kept lines, so each of them ends with a line
        // break.
        WriteText(SendHistoryFile, string.Concat(retained.Select(line => line + Environment.NewLine)));
    }

    private void OpenJobs_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(JobsRoot);
        Process.Start(new ProcessStartInfo("explorer.exe", JobsRoot) { UseShellExecute = true });
    }

    private void OpenScheduleFolder_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is not ScheduleItem item) return;
        if (!Directory.Exists(item.Folder))
        {
            NoticeDialog.Show("이 항목의 저장 폴더를 찾을 수 없습니다.\n파일이 삭제되었거나 다른 위치로 이동했을 수 있습니다.",
                "저장 폴더 없음", icon: MessageBoxImage.Information);
            return;
        }
        Process.Start(new ProcessStartInfo("explorer.exe", item.Folder) { UseShellExecute = true });
        StatusText.Text = $"‘{item.Title}’ 작업 폴더를 열었습니다.";
    }

    /// <summary>
    /// Rebuilds every other active row of the group with its time moved by the offset; the leader
    /// is skipped because the caller saves it separately.
    /// </summary>
    private void ShiftFollowingSequenceTimes(string sequenceGroup, string leaderFolder, TimeSpan offset)
    {
        if (offset == TimeSpan.Zero) return;
        for (var index = 0; index < _allSchedules.Count; index++)
        {
            var item = _allSchedules[index];
            if (item.IsHistory || item.Folder.Equals(leaderFolder, StringComparison.OrdinalIgnoreCase) ||
                !item.SequenceGroup.Equals(sequenceGroup, StringComparison.OrdinalIgnoreCase)) continue;
            _allSchedules[index] = new ScheduleItem(item.When.Add(offset), item.Folder, item.Title, item.ChatRoom,
                item.SequenceGroup, item.CoverState, item.ImageCount, item.DescriptionState, item.Status, false, null, item.SequenceOrder, null);
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+N starts a new reservation like the menu command and marks the key handled.
        if (e.Key == Key.N && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            ClearEditor();
            StatusText.Text = "새 예약을 작성합니다.";
            e.Handled = true;
        }
    }

    /// <summary>
    /// Turning off needs no permission: the switch is persisted and the config rewritten before the
    /// helper is killed. A helper running with the switch off goes to the enable branch, which
    /// checks rights locally and with the server, asks for confirmation, and restarts the helper so
    /// it reads the new config.
    /// </summary>
    private async void ToggleAgent_Click(object sender, RoutedEventArgs e)
    {
        if (IsAgentRunning() && _enableSend)
        {
            // 자동발송 끄기는 항상 허용
            _enableSend = false;
            SaveSettings();
            WriteMacroConfig();
            StopAgent();
            StatusText.Text = "자동발송을 껐습니다. 예약은 보관되며 발송하지 않습니다.";
            return;
        }
        if (!RequirePermission(automaticSending: true)) return;
        // 서버에서 실제 이용 권한을 다시 확인해 만료된 체험이나 구독 상태로 발송기를 켜지 못하게 한다.
        await RefreshAuthorizationAsync(silent: true);
        if (!CanAutoSend())
        {
            NoticeDialog.Show("자동발송 권한을 확인하지 못했습니다. 계정 메뉴에서 연결 상태와 인터넷 연결을 확인하세요.",
                "자동발송 권한", icon: MessageBoxImage.Warning);
            return;
        }
        var result = NoticeDialog.Show("자동발송을 켜면 발송 시각이 된 예약 작업이 즉시 전송될 수 있습니다.\n\n" +
            "카카오톡 채팅창, 첨부 파일, 예약 시각을 확인한 뒤 활성화하세요.\n\n자동발송을 켤까요?",
            "자동발송 활성화 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes)
        {
            StatusText.Text = "자동발송을 켜지 않았습니다.";
            return;
        }
        if (IsAgentRunning()) StopAgent();
        _enableSend = true;
        SaveSettings();
        StartAgent(showDialog: true);
    }

    /// <summary>
    /// Refuses without the auto-send right or the executable, then writes the config and passes its
    /// quoted path. The status refresh is queued at Background priority, after pending UI work, and
    /// the two-second timer catches a helper that appears later.
    /// </summary>
    private void StartAgent(bool showDialog)
    {
        if (!CanAutoSend()) { StatusText.Text = "자동발송 권한이 없어 발송 도우미를 실행하지 않았습니다."; return; }
        var agent = AgentPath;
        if (!File.Exists(agent))
        {
            NoticeDialog.Show("발송 도우미 파일을 찾지 못했습니다. 앱을 다시 설치해 주세요.", "실행 실패");
            return;
        }
        var config = WriteMacroConfig();
        Process.Start(new ProcessStartInfo(agent, $"--config=\"{config}\"") { UseShellExecute = true });
        Dispatcher.BeginInvoke(UpdateAgentStatus, DispatcherPriority.Background);
        StatusText.Text = "발송기를 실행했습니다. 예약마다 지정한 카카오톡 채팅방을 자동으로 찾습니다.";
        if (showDialog)
        {
            NoticeDialog.Show("""
                발송기를 실행했습니다.
                예약 시각에 카카오톡 메인 창에서 지정한 이름의 채팅방을 검색해 엽니다.

                검색 결과의 창 제목이 예약 이름과 정확히 같을 때만 전송합니다.
                """, "발송기 실행");
        }
    }

    /// <summary>
    /// Kills only processes whose executable path equals AgentPath, waiting up to 1.5 seconds each.
    /// Processes that cannot be inspected or killed are skipped, and every Process object is
    /// disposed.
    /// </summary>
    private void StopAgent()
    {
        var stopped = 0;
        foreach (var process in Process.GetProcessesByName("bratetor-helper"))
        {
            try
            {
                if (!string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? ""), AgentPath, StringComparison.OrdinalIgnoreCase)) continue;
                process.Kill();
                process.WaitForExit(1500);
                stopped++;
            }
            catch { }
            finally { process.Dispose(); }
        }
        UpdateAgentStatus();
        StatusText.Text = stopped > 0 ? "발송 도우미를 종료했습니다. 예약 발송은 중단됩니다." : "실행 중인 발송 도우미가 없습니다.";
    }

    /// <summary>
    /// "Running" here means the helper runs, the switch is on and the auto-send right holds, not
    /// merely that the process exists.
    /// </summary>
    private void UpdateAgentStatus()
    {
        var running = IsAutomaticSendingOn();
        AutoSendToggleText.Text = "자동발송";
        AutoSendStateChipText.Text = running ? "실행중" : "중지됨";
        AutoSendStateChipText.Foreground = Brush(running ? "#15803D" : "#B91C1C");
        AutoSendToggleButton.Background = Brush(running ? "#16A34A" : "#DC2626");
        AutoSendToggleButton.BorderBrush = Brush(running ? "#15803D" : "#B91C1C");
        AutoSendToggleButton.Effect = running ? AutoSendGlow : null;
        AutoSendToggleButton.ToolTip = running ? "누르면 예약 자동발송을 끕니다." : "누르면 예약 자동발송을 켭니다.";
    }

    /// <summary>
    /// Creates a new brush on each call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    // 상태가 바뀔 때마다 새로 만들지 않도록 한 번만 만들어 고정한다.
    private static DropShadowEffect CreateAutoSendGlow()
    {
        var glow = new DropShadowEffect
        {
            Color = (Color)ColorConverter.ConvertFromString("#22C55E"),
            BlurRadius = 16,
            ShadowDepth = 0,
            Opacity = 0.55
        };
        glow.Freeze();
        return glow;
    }

    private bool IsAutomaticSendingOn() => IsAgentRunning() && _enableSend && CanAutoSend();

    private bool IsAgentRunning()
    {
        // 확인한 Process는 모두 Dispose하여 핸들 누수를 막는다.
        // Count visits every process, where Any would stop at the first match and leave the rest
        // undisposed.
        return Process.GetProcessesByName("bratetor-helper").Count(process =>
        {
            // Reading MainModule can throw for processes this app may not inspect; such processes
            // are not counted as the helper.
            try { return string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? ""), AgentPath, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
            finally { process.Dispose(); }
        }) > 0;
    }
}
