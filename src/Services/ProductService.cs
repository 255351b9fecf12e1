/*
 * Fetches pages of recently added manual products from the web service with a bearer token and
 * turns each wire record into a RecentManualProduct. Option products can then be grouped, and one
 * product can be imported into a new local folder with its images and a JSON copy.
 * ImportedProduct.BuildSendElements turns an import into ordered send elements, using
 * BuildSendText and BuildProductLink. The list request and the image downloads share one
 * HttpClient from AuthService.CreateClient, whose base address resolves their relative paths.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfMessageBox = System.Windows.MessageBox;

namespace Bratetor.Services;

/// <summary>
/// Recent manually added products of the web service (see AuthService for the address and the
/// request shapes), and their copy on this PC for sending.
/// </summary>
public sealed class ProductService
{
    /// <summary>
    /// Used when the request fails or the service gives no message of its own.
    /// </summary>
    private const string ListFailureMessage = "상품 목록을 불러오지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.";
    /// <summary>
    /// Downloaded files keep only these extensions; anything else is saved as .jpg.
    /// </summary>
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp"];
    private readonly HttpClient _http = AuthService.CreateClient();

    /// <summary>
    /// The page numbers and total in a successful result come from the response body, not from the
    /// arguments.
    /// </summary>
    public async Task<RecentManualProductsAttempt> GetRecentManualProductsAsync(
        string accessToken, int page, int pageSize, string? search, CancellationToken cancellationToken)
    {
        var path = $"api/products/recent-manual?page={page}&pageSize={pageSize}";
        // A blank or whitespace-only search is left out; otherwise it is trimmed and escaped, so "
        // red apple " is sent as "&search=red%20apple".
        if (!string.IsNullOrWhiteSpace(search)) path += "&search=" + Uri.EscapeDataString(search.Trim());
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
            // The body is read before the status is checked, so a JSON error body can still supply
            // the message; a body that is not valid JSON throws JsonException, which is caught
            // below.
            var body = await response.Content.ReadFromJsonAsync<RecentManualProductsApiResponse>(AuthService.Json, cancellationToken);
            if (!response.IsSuccessStatusCode || body is not { Success: true })
                return new(false, null, string.IsNullOrWhiteSpace(body?.Message) ? ListFailureMessage : body.Message);
            // A missing product list counts as an empty page.
            var products = (body.Products ?? []).Select(ToProduct).ToList();
            return new(true, new RecentManualProductsPage(body.Page, body.PageSize, body.TotalCount, products), null);
        }
        // A cancellation by the caller is rethrown for the window; a time-out or a broken answer
        // becomes a message.
        catch (Exception error) when (error is HttpRequestException or JsonException
            || error is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new(false, null, ListFailureMessage);
        }
    }

    /// <summary>
    /// Option products sharing an OptionGroupId form one group led by the product marked as
    /// representative, else the first; every other product is a group of its own. Groups keep the
    /// order in which they first appear.
    /// </summary>
    public static IReadOnlyList<RecentManualProductGroup> GroupRecentManualProducts(IEnumerable<RecentManualProduct> products) =>
        products
            .Select((product, index) => (product, key: product.IsOptionProduct && product.OptionGroupId is { } groupId ? $"group:{groupId}" : $"single:{index}"))
            .GroupBy(entry => entry.key, entry => entry.product)
            .Select(group => group.ToList())
            .Select(options => new RecentManualProductGroup(options.FirstOrDefault(option => option.IsOptionGroupRepresentative) ?? options[0], options))
            .ToList();

    /// <summary>
    /// Copies the cover and detail images into a new folder under Documents\Bratetor and writes the
    /// product beside them. Download and disk failures are thrown to the caller.
    /// </summary>
    public async Task<ProductImportAttempt> ImportProductAsync(RecentManualProduct product)
    {
        // Eight hex digits from a new GUID follow the second-resolution timestamp and the id, so
        // two imports of one product in the same second get different folders.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bratetor", "상품 가져오기",
            $"{DateTime.Now:yyyyMMdd_HHmmss}_{product.Id}_{Guid.NewGuid().ToString("N")[..8]}");
        // Also creates the Bratetor parent folders when they are missing.
        Directory.CreateDirectory(folder);
        // A blank cover address leaves cover empty; it becomes null in the JSON copy but stays ""
        // in ImportedProduct.
        var cover = string.IsNullOrWhiteSpace(product.CoverImageUrl) ? "" : await DownloadImageAsync(product.CoverImageUrl, Path.Combine(folder, "커버"));
        var details = new List<string>();
        // Blank detail addresses are skipped and numbering counts only saved files, so names run
        // _01, _02 with no gaps. Downloads run one at a time, and a failure leaves the files saved
        // so far.
        foreach (var url in product.DetailImageUrls.Where(url => !string.IsNullOrWhiteSpace(url)))
            details.Add(await DownloadImageAsync(url, Path.Combine(folder, $"상세_{details.Count + 1:D2}")));
        var metadataPath = Path.Combine(folder, "상품정보.json");
        var copy = new LocalProductCopy(product, cover.Length == 0 ? null : cover, details, DateTimeOffset.Now);
        // Written as UTF-8 without a byte order mark.
        await File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(copy, AuthService.Json), new UTF8Encoding(false));
        // Success is true whenever this returns, because failures reach the caller as exceptions.
        return new(true, new ImportedProduct(product, folder, metadataPath, cover, details), "");
    }

    /// <summary>
    /// Builds the name, the option label for option products only, the price, the sale window, the
    /// deadline, and then the description after a blank line.
    /// </summary>
    public static string BuildSendText(RecentManualProduct product)
    {
        var lines = new List<string> { product.Name.Trim() };
        if (product.IsOptionProduct && !string.IsNullOrWhiteSpace(product.OptionLabel)) lines.Add("옵션: " + product.OptionLabel.Trim());
        lines.Add("가격: " + product.SellingPriceDisplay);
        if (product.AvailableFrom is not null || product.AvailableTo is not null)
            lines.Add($"판매 기간: {DateDisplay(product.AvailableFrom)} ~ {DateDisplay(product.AvailableTo)}".TrimEnd());
        if (product.ReservationDeadline is { } deadline) lines.Add("예약 마감: " + DateDisplay(deadline));
        var description = HtmlToText(product.DescriptionHtml);
        // The leading line break puts a blank line between the details and the description.
        if (description.Length > 0) lines.Add(Environment.NewLine + description);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// An explicit ProductUrl wins. Otherwise the base and slug are joined with one slash, even
    /// when the base ends in a slash and the slug starts with one; null when either is missing.
    /// </summary>
    public static string? BuildProductLink(RecentManualProduct product, string? productUrlBase)
    {
        if (!string.IsNullOrWhiteSpace(product.ProductUrl)) return product.ProductUrl.Trim();
        if (string.IsNullOrWhiteSpace(productUrlBase) || string.IsNullOrWhiteSpace(product.Slug)) return null;
        return productUrlBase.Trim().TrimEnd('/') + "/" + product.Slug.Trim().TrimStart('/');
    }

    /// <summary>
    /// Shown in this PC's time zone; null gives an empty string.
    /// </summary>
    private static string DateDisplay(DateTimeOffset? value) => value?.LocalDateTime.ToString("yyyy.MM.dd HH:mm") ?? "";

    /// <summary>
    /// Tags are removed after br, p and li become line breaks, then entities are decoded, so an
    /// encoded "&lt;b&gt;" stays as text.
    /// </summary>
    private static string HtmlToText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        // Raw line breaks in HTML are only spaces; the tags decide where lines end.
        var text = Regex.Replace(html, @"[\r\n]+", " ");
        // br, closing p and closing li tags all end a line.
        text = Regex.Replace(text, @"<\s*br\s*/?\s*>|<\s*/\s*(?:p|li)\s*>", "\n", RegexOptions.IgnoreCase);
        // Each opening li tag becomes a bullet prefix.
        text = Regex.Replace(text, @"<\s*li\b[^>]*>", "· ", RegexOptions.IgnoreCase);
        // All remaining tags are stripped before entities are decoded.
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
        var lines = text.Split('\n').Select(line => line.Trim()).ToList();
        // Runs of blank lines collapse into one, and blank lines at either end are dropped.
        var kept = lines.Where((line, index) => line.Length > 0 || (index > 0 && lines[index - 1].Length > 0));
        // For "<p>A</p><p></p><p>B</p>" the lines are A, "", B, "": both blanks are kept, then
        // Trim drops the trailing line break, giving A, a blank line, B.
        return string.Join(Environment.NewLine, kept).Trim();
    }

    /// <summary>
    /// Returns the full path of the saved file, including the chosen extension.
    /// </summary>
    private async Task<string> DownloadImageAsync(string url, string pathWithoutExtension)
    {
        // Relative addresses are read against the service address.
        var uri = new Uri(_http.BaseAddress!, url);
        // Only the path is looked at, so "a.PNG?x=1" gives ".png", and a path with no extension
        // gives "" and falls back to .jpg.
        var extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
        var path = pathWithoutExtension + (ImageExtensions.Contains(extension) ? extension : ".jpg");
        // The whole image is held in memory before writing; an existing file of the same name is
        // overwritten, and a failed status throws from GetByteArrayAsync.
        await File.WriteAllBytesAsync(path, await _http.GetByteArrayAsync(uri));
        return path;
    }

    /// <summary>
    /// A missing detail list becomes empty; Slug and ProductUrl are set through the initializer.
    /// </summary>
    private static RecentManualProduct ToProduct(RecentManualProductApi api) => new(
        api.Id, api.ProductCode, api.Name, api.SellingPrice, api.DescriptionHtml, api.CoverImageUrl,
        api.DetailImageUrls ?? [], api.AvailableFrom, api.AvailableTo, api.ReservationDeadline, api.IsActive,
        api.CreatedAt, api.IsOptionProduct, api.OptionGroupId, api.IsOptionGroupRepresentative, api.OptionLabel)
    {
        Slug = api.Slug,
        ProductUrl = api.ProductUrl,
    };
}

/// <summary>
/// Page numbers and the total as reported by the service.
/// </summary>
public sealed record RecentManualProductsPage(
    int Page,
    int PageSize,
    int TotalCount,
    IReadOnlyList<RecentManualProduct> Products);

/// <summary>
/// ErrorMessage is set only on failure; Page is set only on success.
/// </summary>
public sealed record RecentManualProductsAttempt(
    bool Success,
    RecentManualProductsPage? Page,
    string? ErrorMessage);

/// <summary>
/// Paths point into the import folder; CoverImagePath is "" when there was no cover.
/// </summary>
public sealed record ImportedProduct(
    RecentManualProduct Product,
    string ImportFolder,
    string MetadataPath,
    string CoverImagePath,
    IReadOnlyList<string> DetailImagePaths)
{
    /// <summary>
    /// Elements come in a fixed order: cover, all details as one image element, text, then the link
    /// as its own text element; any empty part is skipped.
    /// </summary>
    public List<SendContentElement> BuildSendElements(string? productUrlBase = null)
    {
        var result = new List<SendContentElement>();

        if (!string.IsNullOrWhiteSpace(CoverImagePath))
        {
            result.Add(new SendContentElement(
                ContentElementType.Image,
                new[] { CoverImagePath },
                string.Empty));
        }

        if (DetailImagePaths.Count > 0)
        {
            result.Add(new SendContentElement(
                ContentElementType.Image,
                DetailImagePaths.ToList(),
                string.Empty));
        }

        var text = ProductService.BuildSendText(Product);
        if (!string.IsNullOrWhiteSpace(text))
        {
            result.Add(new SendContentElement(
                ContentElementType.Text,
                null,
                text));
        }

        var productLink = ProductService.BuildProductLink(Product, productUrlBase);
        if (!string.IsNullOrWhiteSpace(productLink))
        {
            result.Add(new SendContentElement(
                ContentElementType.Text,
                null,
                productLink));
        }

        return result;
    }
}

/// <summary>
/// ImportProductAsync sets ErrorMessage to "" on success.
/// </summary>
public sealed record ProductImportAttempt(
    bool Success,
    ImportedProduct? Product,
    string ErrorMessage);

/// <summary>
/// Wire shape of the list response, read with AuthService.Json options.
/// </summary>
internal sealed record RecentManualProductsApiResponse(
    bool Success,
    DateTimeOffset? ServerTime,
    DateTimeOffset? WindowStartedAt,
    int Page,
    int PageSize,
    int TotalCount,
    List<RecentManualProductApi> Products,
    string Message);
