using System.Net.Http.Json;
using System.Text.Json;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfMessageBox = System.Windows.MessageBox;

namespace Bratetor.Services;

public sealed record ImportedProduct(
    RecentManualProduct Product,
    string ImportFolder,
    string MetadataPath,
    string CoverImagePath,
    IReadOnlyList<string> DetailImagePaths)
{
    /// <summary>
    /// Builds the ordered message parts: cover picture, detail pictures as one group, description
    /// text, then product link. A part is left out when its source is blank or empty, so the list
    /// can be empty.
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

        // An empty detail list adds no element, rather than an image element with no paths.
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

        // The link is a separate text part, sent after the description.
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

public sealed record ProductImportAttempt(
    bool Success,
    ImportedProduct? Product,
    string ErrorMessage);

internal sealed record RecentManualProductsApiResponse(
    bool Success,
    DateTimeOffset? ServerTime,
    DateTimeOffset? WindowStartedAt,
    int Page,
    int PageSize,
    int TotalCount,
    List<RecentManualProductApi> Products,
    string Message);
