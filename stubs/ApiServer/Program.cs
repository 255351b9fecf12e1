// Stand-in of the account, licence and product web service that AuthService and ProductService
// call (the real one cannot be had here). It follows the shapes written at the top of AuthService:
// login, the 7-day trial and the heartbeat always refuse, so no licence is ever granted; sign-up
// and password reset check their input and keep accounts in memory; remote-support sessions get a
// random room and agent token; recent manual products are paged and searched from products.json,
// with their images served from images/.
// Start: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Bratetor.Stubs.ApiServer;

public static class StubApi
{
    private static readonly string DataFolder = AppContext.BaseDirectory;

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var accounts = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var products = JsonNode.Parse(File.ReadAllText(Path.Combine(DataFolder, "products.json")))!.AsArray();

        app.MapPost("/api/auth/login", () => Refuse(StatusCodes.Status403Forbidden, "이메일 또는 비밀번호가 맞지 않거나 이용 권한이 없는 계정입니다."));
        app.MapPost("/api/auth/trial", () => Refuse(StatusCodes.Status403Forbidden, "이 PC에서는 7일 체험을 시작할 수 없습니다. 고객센터에 문의해 주세요."));
        app.MapPost("/api/auth/heartbeat", () => Refuse(StatusCodes.Status403Forbidden, "이용 권한이 확인되지 않았습니다. 다시 로그인해 주세요."));

        app.MapPost("/api/auth/signup", (SignUpRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name)) return Refuse(StatusCodes.Status400BadRequest, "이름을 입력하세요.");
            if (!IsEmailAddress(request.Email)) return Refuse(StatusCodes.Status400BadRequest, "올바른 이메일 주소를 입력하세요.");
            if ((request.Password ?? "").Length < 6) return Refuse(StatusCodes.Status400BadRequest, "비밀번호는 6자 이상이어야 합니다.");
            if (!accounts.TryAdd(request.Email!.Trim(), request.Name.Trim()))
                return Refuse(StatusCodes.Status409Conflict, "이미 가입된 이메일입니다.");
            return Results.Ok(new { message = "회원가입 신청을 받았습니다. 관리자 승인 후 이용할 수 있습니다." });
        });

        app.MapPost("/api/auth/password-reset", (PasswordResetRequest request) => IsEmailAddress(request.Email)
            ? Results.Ok(new { message = "비밀번호 재설정 이메일을 보냈습니다." })
            : Refuse(StatusCodes.Status400BadRequest, "올바른 이메일 주소를 입력하세요."));

        app.MapPost("/api/auth/password-reset/confirm", (PasswordResetConfirmation request) =>
            string.IsNullOrWhiteSpace(request.RecoveryToken) ? Refuse(StatusCodes.Status400BadRequest, "재설정 링크가 올바르지 않거나 만료되었습니다.")
            : (request.NewPassword ?? "").Length < 6 ? Refuse(StatusCodes.Status400BadRequest, "비밀번호는 6자 이상이어야 합니다.")
            : Results.Ok(new { message = "비밀번호를 변경했습니다. 새 비밀번호로 로그인하세요." }));

        app.MapPost("/api/remote-support/sessions", (HttpRequest request) => BearerToken(request) is null
            ? Refuse(StatusCodes.Status401Unauthorized, "로그인이 필요합니다. 계정을 연결한 뒤 다시 시도하세요.")
            : Results.Ok(new
            {
                room = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(),
                agentToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                expiresAt = DateTimeOffset.Now.AddMinutes(30),
            }));

        app.MapGet("/api/products/recent-manual", (HttpRequest request, int? page, int? pageSize, string? search) =>
        {
            if (BearerToken(request) is null)
                return Results.Json(new { success = false, message = "로그인이 필요합니다." }, statusCode: StatusCodes.Status401Unauthorized);
            var size = Math.Clamp(pageSize ?? 50, 1, 100);
            var number = Math.Max(1, page ?? 1);
            var term = search?.Trim() ?? "";
            var found = products.Select(product => product!.AsObject())
                .Where(product => term.Length == 0
                    || ((string?)product["name"] ?? "").Contains(term, StringComparison.CurrentCultureIgnoreCase)
                    || ((string?)product["productCode"] ?? "").Contains(term, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var origin = $"{request.Scheme}://{request.Host}/";
            return Results.Ok(new
            {
                success = true,
                serverTime = DateTimeOffset.Now,
                windowStartedAt = DateTimeOffset.Now.AddDays(-30),
                page = number,
                pageSize = size,
                totalCount = found.Count,
                products = found.Skip((number - 1) * size).Take(size).Select(product => WithImageAddresses(product, origin)),
                message = "",
            });
        });

        app.MapGet("/images/{name}", (string name) =>
        {
            var path = Path.Combine(DataFolder, "images", Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });
        return app;
    }

    private static IResult Refuse(int statusCode, string message) => Results.Json(new { message }, statusCode: statusCode);

    private static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header[7..].Trim() is { Length: > 0 } token ? token : null;
    }

    private static bool IsEmailAddress(string? value) =>
        MailAddress.TryCreate(value?.Trim(), out var address) && address.Address.Equals(value!.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The data file names images relative to this server; answers carry them as full addresses.
    /// </summary>
    private static JsonObject WithImageAddresses(JsonObject product, string origin)
    {
        var copy = product.DeepClone().AsObject();
        if ((string?)copy["coverImageUrl"] is { Length: > 0 } cover) copy["coverImageUrl"] = origin + cover;
        copy["detailImageUrls"] = new JsonArray((copy["detailImageUrls"]?.AsArray() ?? []).Select(url => (JsonNode?)(origin + (string?)url)).ToArray());
        return copy;
    }

    private sealed record SignUpRequest(string? Name, string? Email, string? Password);
    private sealed record PasswordResetRequest(string? Email);
    private sealed record PasswordResetConfirmation(string? RecoveryToken, string? NewPassword);
}
