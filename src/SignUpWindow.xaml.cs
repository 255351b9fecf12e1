/*
 * Checks the name, e-mail and password locally in that order and stops at the first failure with a
 * message. Only then does it call AuthService.SignUpAsync, with the button disabled. A successful
 * answer fills LoginEmail, LoginPassword and CompletionMessage and closes the dialog with
 * DialogResult true. A refusal shows the service's text and leaves the window open.
 */
using System.Windows;
using Bratetor.Services;

namespace Bratetor;

/// <summary>
/// Creates an account; on success the caller reads the credentials to prefill the login form.
/// </summary>
public partial class SignUpWindow : Window
{
    private readonly AuthService _authService;

    public SignUpWindow(AuthService authService)
    {
        InitializeComponent();
        _authService = authService;
        Loaded += (_, _) => NameBox.Focus();
    }

    public string LoginEmail { get; private set; } = "";
    public string LoginPassword { get; private set; } = "";
    public string CompletionMessage { get; private set; } = "";

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var email = EmailBox.Text.Trim();
        // The password is not trimmed, unlike the name and e-mail, so spaces count toward the six
        // characters and must match the confirmation exactly.
        var password = PasswordBox.Password;
        // The same local checks as the password reset windows, before the service is called.
        if (name.Length == 0)
        {
            ShowMessage("이름을 입력하세요.");
            return;
        }
        if (!PasswordResetRequestWindow.IsEmailAddress(email))
        {
            ShowMessage("올바른 이메일 주소를 입력하세요.");
            return;
        }
        if (password.Length < 6)
        {
            ShowMessage("비밀번호는 6자 이상으로 입력하세요.");
            return;
        }
        if (!string.Equals(password, ConfirmPasswordBox.Password, StringComparison.Ordinal))
        {
            ShowMessage("비밀번호 확인이 일치하지 않습니다.");
            return;
        }

        SubmitButton.IsEnabled = false;
        // A message from an earlier attempt is hidden while the request runs.
        MessageText.Visibility = Visibility.Collapsed;
        try
        {
            var attempt = await _authService.SignUpAsync(name, email, password);
            if (!attempt.Success)
            {
                // ErrorMessage is shown when the service gives one; otherwise Message is shown.
                ShowMessage(attempt.ErrorMessage ?? attempt.Message);
                return;
            }

            LoginEmail = email;
            LoginPassword = password;
            CompletionMessage = attempt.Message;
            // Setting DialogResult closes a window shown with ShowDialog, so the three properties
            // must be filled before this line.
            DialogResult = true;
        }
        finally
        {
            // This runs on refusal and on success alike; after a success the window is already
            // closing.
            SubmitButton.IsEnabled = true;
        }
    }

    private void ConfirmPasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Like the disabled button, Enter sends nothing while a request runs.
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
