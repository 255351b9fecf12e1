/*
 * Immutable record for one manually registered product that formats its price, creation time,
 * active flag and option label for display.
 */
using System;
using System.Collections.Generic;

namespace Bratetor.Services;

public sealed record RecentManualProduct(
    int Id,
    string ProductCode,
    string Name,
    int? SellingPrice,
    string? DescriptionHtml,
    string? CoverImageUrl,
    IReadOnlyList<string> DetailImageUrls,
    DateTimeOffset? AvailableFrom,
    DateTimeOffset? AvailableTo,
    DateTimeOffset? ReservationDeadline,
    bool IsActive,
    DateTimeOffset? CreatedAt,
    bool IsOptionProduct = false,
    int? OptionGroupId = null,
    bool IsOptionGroupRepresentative = false,
    string? OptionLabel = null)
{
    public string? Slug { get; init; }

    public string? ProductUrl { get; init; }

    /// <summary>
    /// A null price shows placeholder text; otherwise N0 groups thousands in the current culture,
    /// so 12000 becomes 12,000 followed by the won suffix.
    /// </summary>
    public string SellingPriceDisplay => SellingPrice is null
        ? "가격 미정"
        : $"{SellingPrice.Value:N0}원";

    /// <summary>
    /// The time is converted to the machine's local zone before formatting, and a missing timestamp
    /// shows a dash.
    /// </summary>
    public string CreatedAtDisplay => CreatedAt?.LocalDateTime.ToString("yyyy.MM.dd HH:mm") ?? "-";

    public string ActiveDisplay => IsActive ? "판매 중" : "비활성";

    /// <summary>
    /// A blank or whitespace label falls back to Name.
    /// </summary>
    public string OptionDisplay => string.IsNullOrWhiteSpace(OptionLabel)
        ? Name + " · " + SellingPriceDisplay + " · " + ActiveDisplay
        : OptionLabel.Trim() + " · " + SellingPriceDisplay + " · " + ActiveDisplay;
}
