using System;
using System.Net.Http;
using System.Net.Http.Headers;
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
