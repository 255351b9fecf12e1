using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bratetor.Services;

/// <summary>
/// CompanyId is nullable while CompanyName is not.
/// </summary>
public sealed record AuthUser(
    string Id,
    string Name,
    int? CompanyId,
    string CompanyName,
    string? Email = null,
    string? ProductUrlBase = null);

/// <summary>
/// Holds both an access token with its own expiry and a separate session token; ServerTime is
/// nullable, so code comparing expiry against server time must handle its absence.
/// </summary>
public sealed record AuthSession(
    string InstallationId,
    string AccessToken,
    string SessionToken,
    DateTimeOffset AccessTokenExpiresAt,
    DateTimeOffset LastVerifiedAt,
    DateTimeOffset? ServerTime,
    AuthUser User,
    LicenseInfo License);

public sealed record SignupAttempt(bool Success, string Message, string? ErrorMessage);
public sealed record MessageAttempt(bool Success, string Message);
public sealed record RemoteSupportSession(string Room, string AgentToken, DateTimeOffset ExpiresAt);
/// <summary>
/// Session is nullable, so callers should check Success before using it.
/// </summary>
public sealed record RemoteSupportSessionAttempt(bool Success, RemoteSupportSession? Session, string? ErrorMessage);

public sealed record LicenseInfo(
    string Status,
    string Plan,
    DateTimeOffset? TrialEndsAt,
    bool? CanCreateSchedule,
    bool? CanAutoSend);

public sealed record AuthAttempt(
    bool Success,
    AuthSession? Session,
    string? Message,
    bool IsNetworkIssue = false,
    bool IsAutomationNotPurchased = false);

/// <summary>
/// Client of the account and licence web service at BRATETOR_API_URL (default
/// http://localhost:5080/). Bodies are JSON with camelCase names:
///   POST api/auth/login      { email, password, machineName, installationId }        -> session
///   POST api/auth/trial      { machineName, installationId }                         -> session
///   POST api/auth/heartbeat  Bearer accessToken; { sessionToken, installationId, sendingActive } -> session
///   POST api/auth/signup     { name, email, password }                               -> { message }
///   POST api/auth/password-reset          { email }                                  -> { message }
///   POST api/auth/password-reset/confirm  { recoveryToken, newPassword }             -> { message }
///   POST api/remote-support/sessions      Bearer accessToken; { machineName }       -> { room, agentToken, expiresAt }
///   GET  api/products/recent-manual?page=&amp;pageSize=&amp;search=  Bearer accessToken
///        -> RecentManualProductsApiResponse with RecentManualProductApi items (ProductService)
/// session = { accessToken, sessionToken, accessTokenExpiresAt, serverTime?,
///             user: { id, name, companyId?, companyName, email?, productUrlBase? },
///             license: { status, plan, trialEndsAt?, canCreateSchedule?, canAutoSend? } }
/// Any answer outside 2xx is a refusal { message, code? }; code "automation_not_purchased" says
/// automation was not bought.
/// </summary>
public sealed class AuthService
{
    private const string NetworkMessage = "서버에 연결하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도하세요.";
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = CreateClient();

    private static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratetor");
    private static string SessionPath => Path.Combine(DataFolder, "session.json");
    private static string InstallationIdPath => Path.Combine(DataFolder, "installation-id");

    /// <summary>
    /// The one place the service address is read; ProductService uses the same client settings.
    /// </summary>
    internal static HttpClient CreateClient()
    {
        var address = Environment.GetEnvironmentVariable("BRATETOR_API_URL");
        return new HttpClient
        {
            BaseAddress = new Uri(string.IsNullOrWhiteSpace(address) ? "http://localhost:5080/" : address.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    public Task<AuthAttempt> LoginAsync(string email, string password, string machineName)
    {
        var installationId = InstallationId();
        return RequestSessionAsync("api/auth/login", null, installationId, new { email, password, machineName, installationId });
    }

    public Task<AuthAttempt> StartTrialAsync(string machineName)
    {
        var installationId = InstallationId();
        return RequestSessionAsync("api/auth/trial", null, installationId, new { machineName, installationId });
    }

    public Task<AuthAttempt> HeartbeatAsync(AuthSession session, bool sendingActive) =>
        RequestSessionAsync("api/auth/heartbeat", session.AccessToken, session.InstallationId,
            new { session.SessionToken, session.InstallationId, sendingActive });

    /// <summary>
    /// No saved session gives a failure without a message, so the caller has nothing to clear.
    /// </summary>
    public async Task<AuthAttempt> TryRestoreAsync()
    {
        AuthSession? saved = null;
        try
        {
            if (File.Exists(SessionPath))
                saved = JsonSerializer.Deserialize<AuthSession>(File.ReadAllText(SessionPath), Json);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return saved is null ? new AuthAttempt(false, null, null) : await HeartbeatAsync(saved, sendingActive: false);
    }

    public void ClearSession()
    {
        if (File.Exists(SessionPath)) File.Delete(SessionPath);
    }

    public async Task<MessageAttempt> RequestPasswordResetAsync(string email)
    {
        var answer = await SendAsync("api/auth/password-reset", null, new { email });
        return new MessageAttempt(answer.Success, answer.Message);
    }

    public async Task<MessageAttempt> ConfirmPasswordResetAsync(string recoveryToken, string newPassword)
    {
        var answer = await SendAsync("api/auth/password-reset/confirm", null, new { recoveryToken, newPassword });
        return new MessageAttempt(answer.Success, answer.Message);
    }

    public async Task<SignupAttempt> SignUpAsync(string name, string email, string password)
    {
        var answer = await SendAsync("api/auth/signup", null, new { name, email, password });
        return answer.Success
            ? new SignupAttempt(true, answer.Message, null)
            : new SignupAttempt(false, "회원가입을 완료하지 못했습니다.", answer.Message);
    }

    public async Task<RemoteSupportSessionAttempt> CreateRemoteSupportSessionAsync(string accessToken, string machineName)
    {
        var answer = await SendAsync("api/remote-support/sessions", accessToken, new { machineName });
        var session = answer.Success ? answer.Body?.Deserialize<RemoteSupportSession>(Json) : null;
        return session is { Room.Length: > 0, AgentToken.Length: > 0 }
            ? new RemoteSupportSessionAttempt(true, session, null)
            : new RemoteSupportSessionAttempt(false, null, answer.Success ? "원격지원 세션 정보를 받지 못했습니다." : answer.Message);
    }

    private async Task<AuthAttempt> RequestSessionAsync(string path, string? accessToken, string installationId, object body)
    {
        var answer = await SendAsync(path, accessToken, body);
        if (!answer.Success)
            return new AuthAttempt(false, null, answer.Message, answer.IsNetworkIssue,
                string.Equals(answer.Code, "automation_not_purchased", StringComparison.OrdinalIgnoreCase));
        var granted = answer.Body?.Deserialize<SessionAnswer>(Json);
        if (granted is not { AccessToken.Length: > 0, User: not null, License: not null })
            return new AuthAttempt(false, null, "서버 응답을 확인하지 못했습니다. 잠시 후 다시 시도하세요.");
        var session = new AuthSession(installationId, granted.AccessToken, granted.SessionToken, granted.AccessTokenExpiresAt,
            granted.ServerTime ?? DateTimeOffset.UtcNow, granted.ServerTime, granted.User, granted.License);
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(SessionPath, JsonSerializer.Serialize(session, Json));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The session still holds for this run; only the next start has to sign in again.
        }
        return new AuthAttempt(true, session, answer.Message);
    }

    /// <summary>
    /// No connection or a time-out is a network issue; any other non-2xx answer is the server's
    /// refusal with its message. Nothing here throws to the windows.
    /// </summary>
    private async Task<ServiceAnswer> SendAsync(string path, string? accessToken, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: Json) };
        if (!string.IsNullOrWhiteSpace(accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        try
        {
            using var response = await _http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            JsonObject? json = null;
            try { json = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { }
            var message = json?["message"]?.ToString();
            return response.IsSuccessStatusCode
                ? new ServiceAnswer(true, message ?? "", json, false, null)
                : new ServiceAnswer(false, message ?? $"서버가 요청을 처리하지 못했습니다. (HTTP {(int)response.StatusCode})", json, false, json?["code"]?.ToString());
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            return new ServiceAnswer(false, NetworkMessage, null, true, null);
        }
    }

    /// <summary>
    /// A GUID made once per installation and kept beside the saved session.
    /// </summary>
    private static string InstallationId()
    {
        try
        {
            if (File.Exists(InstallationIdPath) && File.ReadAllText(InstallationIdPath).Trim() is { Length: > 0 } saved)
                return saved;
            var created = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(InstallationIdPath, created);
            return created;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Guid.NewGuid().ToString("N");
        }
    }

    private sealed record ServiceAnswer(bool Success, string Message, JsonObject? Body, bool IsNetworkIssue, string? Code);

    private sealed record SessionAnswer(
        string AccessToken,
        string SessionToken,
        DateTimeOffset AccessTokenExpiresAt,
        DateTimeOffset? ServerTime,
        AuthUser? User,
        LicenseInfo? License);
}
