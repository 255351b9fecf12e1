/*
 * Modal sign-in dialog whose login and trial-start handlers both go through RunAsync. RunAsync
 * locks the buttons and awaits the auth service. On a successful attempt with a session, it stores
 * the session in Session and closes with a true result. Failures keep the dialog open with a
 * message, and sign-up and password reset open child dialogs.
 */
using System.Windows;
using System.Windows.Media;
using Bratetor.Services;

namespace Bratetor;

public partial class AuthWindow
{
    private readonly AuthService _authService;

    public AuthSession? Session { get; private set; }

    public AuthWindow(AuthService authService)
    {
        InitializeComponent();
        _authService = authService;
        Loaded += (_, _) => TrialButton.Focus();
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LoginIdBox.Text) || string.IsNullOrWhiteSpace(PasswordBox.Password))
        {
            ShowMessage("공지비서 이메일과 비밀번호를 입력하세요.");
            return;
        }

        // The machine name is sent with the credentials, and the password box is cleared after an
        // attempt that returns, whether it succeeded or not.
        await RunAsync(() => _authService.LoginAsync(LoginIdBox.Text.Trim(), PasswordBox.Password, Environment.MachineName));
        PasswordBox.Clear();
    }

    private async void Trial_Click(object sender, RoutedEventArgs e)
    {
        // The trial needs an explicit Yes; any other answer leaves the dialog untouched.
        var result = NoticeDialog.Show("이 PC에서 7일 체험을 시작할까요?", "7일 체험 시작", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        await RunAsync(() => _authService.StartTrialAsync(Environment.MachineName));
    }

    private async Task RunAsync(Func<Task<AuthAttempt>> action)
    {
        // Both buttons stay disabled until finally runs, so repeated clicks or Enter cannot start
        // a second request.
        LoginButton.IsEnabled = TrialButton.IsEnabled = false;
        MessageText.Visibility = Visibility.Collapsed;
        try
        {
            var attempt = await action();
            if (attempt.Success && attempt.Session is not null)
            {
                Session = attempt.Session;
                // Setting DialogResult closes the modal window and makes ShowDialog return true to
                // the caller.
                DialogResult = true;
            }
            else
            {
                // A failed attempt without its own message falls back to a generic text.
                ShowMessage(attempt.Message ?? "이용 권한을 확인하지 못했습니다.");
            }
        }
        finally
        {
            LoginButton.IsEnabled = TrialButton.IsEnabled = true;
        }
    }

    private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter && LoginButton.IsEnabled)
        {
            // Enter reuses the login handler, including its empty-field check, and like the
            // disabled button does nothing while a request runs.
            Login_Click(sender, new RoutedEventArgs());
        }
    }

    private void SignUp_Click(object sender, RoutedEventArgs e)
    {
        var window = new SignUpWindow(_authService) { Owner = this };
        // Only a completed sign-up prefills the form with the new credentials; cancelling leaves
        // the fields as they were.
        if (window.ShowDialog() == true)
        {
            LoginIdBox.Text = window.LoginEmail;
            PasswordBox.Password = window.LoginPassword;
            ShowNotice($"{window.CompletionMessage}\n로그인 정보를 입력해 두었습니다.");
        }
    }

    private void PasswordReset_Click(object sender, RoutedEventArgs e)
    {
        new PasswordResetRequestWindow(_authService) { Owner = this }.ShowDialog();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Errors and notices share one text block and differ only in foreground color.
    /// </summary>
    private void ShowMessage(string message)
    {
        MessageText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C));
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;
    }

    private void ShowNotice(string message)
    {
        MessageText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1D, 0x4E, 0xD8));
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;
    }
}
