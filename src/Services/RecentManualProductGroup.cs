/*
 * Pairs a representative product with its options. Name, cover, creation time and active state
 * come from the representative, while price and labels aggregate over Options. DisplayName strips
 * the representative's option label from its name so the group shows a shared base name.
 * CreateImportProduct turns a chosen option into the product to import.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bratetor.Services;

public sealed record RecentManualProductGroup(
    RecentManualProduct Representative,
    IReadOnlyList<RecentManualProduct> Options)
{
    public bool IsOptionGroup => Representative.IsOptionProduct;

    public string Name => DisplayName(Representative);

    public string CoverImageUrl => Representative.CoverImageUrl ?? string.Empty;

    public string SellingPriceDisplay
    {
        get
        {
            // Prices are distinct, non-null and sorted: 5000, 3000, 5000 gives [3000, 5000], shown
            // as the lowest price plus a tilde. One price shows exactly, and none shows
            // placeholder text.
            var prices = Options
                .Where(option => option.SellingPrice is not null)
                .Select(option => option.SellingPrice!.Value)
                .Distinct()
                .OrderBy(price => price)
                .ToList();
            return prices.Count switch
            {
                0 => "가격 미정",
                1 => $"{prices[0]:N0}원",
                _ => $"{prices[0]:N0}원 ~",
            };
        }
    }

    public string CreatedAtDisplay => Representative.CreatedAtDisplay;

    public string ActiveDisplay => Representative.ActiveDisplay;

    public string OptionsDisplay => IsOptionGroup
        ? $"옵션 {Options.Count}개"
        : "단일 상품";

    public string RepresentativeOptionLabel => string.IsNullOrWhiteSpace(Representative.OptionLabel) ? "대표 옵션" : Representative.OptionLabel.Trim();

    /// <summary>
    /// Labels are deduplicated case-insensitively in the current culture, and an unlabeled option
    /// contributes its Name.
    /// </summary>
    public IReadOnlyList<string> OptionLabels => IsOptionGroup
        ? Options
            .Select(option => string.IsNullOrWhiteSpace(option.OptionLabel) ? option.Name : option.OptionLabel.Trim())
            .Distinct(System.StringComparer.CurrentCultureIgnoreCase)
            .ToList()
        : [];

    /// <summary>
    /// Keeps the chosen option's id, code, price and dates, but takes the group name, description
    /// and images from the representative. It is flagged as representative only when the ids match.
    /// </summary>
    public RecentManualProduct CreateImportProduct(RecentManualProduct selectedOption) => selectedOption with
    {
        Name = Name,
        DescriptionHtml = Representative.DescriptionHtml,
        CoverImageUrl = Representative.CoverImageUrl,
        DetailImageUrls = Representative.DetailImageUrls,
        IsOptionProduct = IsOptionGroup,
        OptionGroupId = Representative.OptionGroupId,
        IsOptionGroupRepresentative = selectedOption.Id == Representative.Id,
    };

    private static string DisplayName(RecentManualProduct product)
    {
        if (!product.IsOptionProduct || string.IsNullOrWhiteSpace(product.OptionLabel))
        {
            return product.Name;
        }

        var label = product.OptionLabel.Trim();
        // Parenthesized, bracketed, then bare forms are tried in that order: "Shirt (Red)" with
        // label "Red" matches "(Red)".
        var suffix = new[]
        {
            $"({label})",
            $"[{label}]",
            label,
        }.FirstOrDefault(candidate => product.Name.EndsWith(candidate, System.StringComparison.CurrentCultureIgnoreCase)
            // The bare label counts only after a separator, so a word that merely ends in it stays.
            && (candidate != label || product.Name.Length > label.Length && product.Name[^(label.Length + 1)] is ' ' or '-' or '_' or '/'));
        if (suffix is null)
        {
            return product.Name;
        }

        // Cuts the suffix, then trailing separators and a dangling '('. If nothing remains, the
        // full name is kept.
        var baseName = product.Name[..^suffix.Length]
            .TrimEnd()
            .TrimEnd([' ', '-', '_', '/', '('])
            .TrimEnd();
        return string.IsNullOrWhiteSpace(baseName) ? product.Name : baseName;
    }
}
