/*
 * Declares two immutable records: one carries a product's code, name, price, description, images,
 * availability dates and option-group fields, and the other pairs a product with local image paths
 * and an import time.
 */
using System.Net.Http;
using System.Text.Json;

namespace Bratetor.Services;

/// <summary>
/// Price, dates, option group id and label, slug and URL are nullable and may be absent, while the
/// detail image URL list is not nullable.
/// </summary>
internal sealed record RecentManualProductApi(
    int Id,
    string ProductCode,
    string Name,
    int? SellingPrice,
    string DescriptionHtml,
    string? CoverImageUrl,
    List<string> DetailImageUrls,
    DateTimeOffset? AvailableFrom,
    DateTimeOffset? AvailableTo,
    DateTimeOffset? ReservationDeadline,
    bool IsActive,
    DateTimeOffset? CreatedAt,
    bool IsOptionProduct,
    int? OptionGroupId,
    bool IsOptionGroupRepresentative,
    string? OptionLabel,
    string? Slug,
    string? ProductUrl);

/// <summary>
/// Wraps a RecentManualProduct rather than the record above; the cover path may be null.
/// </summary>
internal sealed record LocalProductCopy(
    RecentManualProduct Product,
    string? LocalCoverImagePath,
    IReadOnlyList<string> LocalDetailImagePaths,
    DateTimeOffset ImportedAt);
