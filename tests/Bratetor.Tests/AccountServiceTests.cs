/*
 * Runs AuthService against the stub web service shared through WebServiceCollection. Login, the
 * trial and the restored-session check are expected to be refused by the server itself. Sign-up,
 * password reset and remote-support answers pass the server's messages through. One test points
 * BRATETOR_API_URL at a closed port to tell a network failure apart from a refusal. xUnit runs
 * tests of one collection one at a time, so that change and the saved session file do not overlap
 * with other tests in the collection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Bratetor.Services;

namespace Bratetor.Tests;

[Collection(WebServiceCollection.Name)]
public class AccountServiceTests
{
    private readonly AuthService _auth = new();

    [Fact]
    public async Task LoginAndTrialAreRefusedByTheServerNotTheNetwork()
    {
        var login = await _auth.LoginAsync("user@example.com", "secret1", "PC-1");
        var trial = await _auth.StartTrialAsync("PC-1");

        Assert.Equal((false, null, false), (login.Success, login.Session, login.IsNetworkIssue));
        Assert.Contains("권한", login.Message);
        Assert.Equal((false, null, false), (trial.Success, trial.Session, trial.IsNetworkIssue));
        Assert.Contains("7일 체험", trial.Message);
    }

    [Fact]
    public async Task NothingListeningIsANetworkIssue()
    {
        // Port 0 lets the system pick a free port; the listener is stopped at once, so the port
        // most likely has nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The old value is kept so the finally block can put it back for later tests; if the
        // variable was unset, setting null removes it again.
        var address = Environment.GetEnvironmentVariable("BRATETOR_API_URL");
        Environment.SetEnvironmentVariable("BRATETOR_API_URL", $"http://127.0.0.1:{closedPort}");
        try
        {
            // A fresh AuthService is used here, built after the address changed, rather than
            // _auth, which was built before it.
            var login = await new AuthService().LoginAsync("user@example.com", "secret1", "PC-1");
            Assert.True(login.IsNetworkIssue);
            Assert.False(string.IsNullOrWhiteSpace(login.Message));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRATETOR_API_URL", address);
        }
    }

    [Fact]
    public async Task SavedSessionIsRecheckedAndRefused()
    {
        // With no saved session, restoring fails with a null message, unlike the server refusal
        // checked below.
        var none = await _auth.TryRestoreAsync();
        Assert.Equal((false, null), (none.Success, none.Message));

        var saved = new AuthSession("install-1", "access", "session", DateTimeOffset.Now.AddHours(1), DateTimeOffset.Now, null,
            new AuthUser("u1", "홍길동", 7, "테스트 상사"), new LicenseInfo("active", "member", null, true, true));
        // The session is written in web JSON form (camelCase names) where the test expects
        // TryRestoreAsync to look, so restoring must ask the server, whose heartbeat always
        // refuses.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratetor", "session.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(saved, new JsonSerializerOptions(JsonSerializerDefaults.Web)));

        var restored = await _auth.TryRestoreAsync();
        Assert.Equal((false, null, false), (restored.Success, restored.Session, restored.IsNetworkIssue));
        Assert.Contains("다시 로그인", restored.Message);

        // ClearSession must delete the file, which also leaves no saved session for the next run
        // of this test.
        _auth.ClearSession();
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task SignUpAndPasswordResetAnswerWithTheServersMessageAndRefuseBadInput()
    {
        var signUp = await _auth.SignUpAsync("홍길동", "new@example.com", "secret1");
        Assert.True(signUp.Success);
        Assert.Contains("관리자 승인", signUp.Message);
        // The same address in other letter case must conflict, because the stub keys accounts
        // without regard to case.
        var again = await _auth.SignUpAsync("홍길동", "NEW@example.com", "secret1");
        Assert.False(again.Success);
        Assert.Contains("이미 가입된", again.ErrorMessage);

        var request = await _auth.RequestPasswordResetAsync("new@example.com");
        Assert.True(request.Success);
        Assert.Contains("재설정 이메일", request.Message);
        Assert.False((await _auth.RequestPasswordResetAsync("not-an-email")).Success);

        var confirm = await _auth.ConfirmPasswordResetAsync("recovery-token", "newsecret");
        Assert.True(confirm.Success);
        Assert.Contains("변경", confirm.Message);
        var shortPassword = await _auth.ConfirmPasswordResetAsync("recovery-token", "12345");
        // A refused confirmation carries the server's exact text in Message.
        Assert.Equal((false, "비밀번호는 6자 이상이어야 합니다."), (shortPassword.Success, shortPassword.Message));
    }

    [Fact]
    public async Task RemoteSupportSessionNeedsAToken()
    {
        // Any non-empty access token is enough for the stub; the 30-minute expiry is checked with
        // one minute of slack on each side.
        var prepared = await _auth.CreateRemoteSupportSessionAsync("access", "PC-1");
        Assert.True(prepared.Success);
        Assert.False(string.IsNullOrWhiteSpace(prepared.Session!.Room));
        Assert.False(string.IsNullOrWhiteSpace(prepared.Session.AgentToken));
        Assert.InRange(prepared.Session.ExpiresAt - DateTimeOffset.Now, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(31));

        // An empty token gives no Bearer value, so the stub answers 401 and no session is
        // returned.
        var refused = await _auth.CreateRemoteSupportSessionAsync("", "PC-1");
        Assert.Equal((false, null), (refused.Success, refused.Session));
        Assert.Contains("로그인", refused.ErrorMessage);
    }
}
