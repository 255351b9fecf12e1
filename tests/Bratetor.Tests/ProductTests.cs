/*
 * Checks product handling that needs no server: how ProductService groups recent products into
 * option groups, and how an ImportedProduct becomes the cover, detail, text and link elements that
 * are sent. The Product helper sets the option-group flag exactly when a group id is given.
 */
using Bratetor.Services;

namespace Bratetor.Tests;

public class ProductTests
{
    /// <summary>
    /// Each product gets code "P"+id and cover "cover-{id}.png", so an expected cover name shows
    /// which product supplied the images.
    /// </summary>
    private static RecentManualProduct Product(int id, string name, int? price = 10000, int? groupId = null,
        bool representative = false, string? label = null, string? description = null) =>
        new(id, "P" + id, name, price, description, "cover-" + id + ".png", ["detail-" + id + ".png"],
            null, null, null, true, null, groupId is not null, groupId, representative, label);

    [Fact]
    public void OptionProductsFormOneGroupLedByTheirRepresentative()
    {
        // Group 7's sizes are scattered through the list. They collapse into one group placed
        // between products 1 and 4, and product 3 represents it even though product 2 comes first.
        var groups = ProductService.GroupRecentManualProducts(
        [
            Product(1, "머그"),
            Product(2, "티셔츠 (S)", 15000, groupId: 7, label: "S"),
            Product(3, "티셔츠 (M)", 16000, groupId: 7, representative: true, label: "M"),
            Product(4, "컵"),
            Product(5, "티셔츠 (L)", null, groupId: 7, label: "L"),
        ]);

        Assert.Equal([1, 3, 4], groups.Select(group => group.Representative.Id));
        Assert.Equal([2, 3, 5], groups[1].Options.Select(option => option.Id));
        Assert.Equal("티셔츠", groups[1].Name);
        // The group price "15,000원 ~" is built from option prices of 15,000, 16,000 and none.
        Assert.Equal("15,000원 ~", groups[1].SellingPriceDisplay);
        Assert.Equal([1], groups[0].Options.Select(option => option.Id));
        Assert.False(groups[0].IsOptionGroup);

        // An option picked for import takes the shared name, description and images.
        var imported = groups[1].CreateImportProduct(groups[1].Options[0]);
        // Option S keeps its own price and label but takes the group name and the representative's
        // cover-3.png.
        Assert.Equal(("티셔츠", 15000, "S", "cover-3.png"), (imported.Name, imported.SellingPrice, imported.OptionLabel, imported.CoverImageUrl));
        Assert.False(imported.IsOptionGroupRepresentative);
    }

    [Fact]
    public void ImportedProductBuildsCoverDetailsTextAndLinkInOrder()
    {
        var product = Product(9, "티셔츠", 16000, groupId: 7, label: "M",
            description: "<p>여름 신상<br/>면 100% &amp; 국내 생산</p>\n<ul><li>세탁기 가능</li><li>&lt;한정&gt;</li></ul>") with { Slug = "tshirt" };
        var full = new ImportedProduct(product, "f", "f/m.json", "f/커버.png", ["f/상세_01.png", "f/상세_02.png"])
            .BuildSendElements("https://shop.example/p/");

        Assert.Equal(["f/커버.png"], full[0].ImagePaths);
        Assert.Equal(["f/상세_01.png", "f/상세_02.png"], full[1].ImagePaths);
        // The HTML description becomes plain lines: <br/> and </p> end lines, list items get a "·
        // " prefix, and entities are decoded. A blank line separates the description from the
        // name, option and price.
        Assert.Equal(string.Join(Environment.NewLine, "티셔츠", "옵션: M", "가격: 16,000원", "",
            "여름 신상", "면 100% & 국내 생산", "· 세탁기 가능", "· <한정>"), full[2].Text);
        // The slug is appended to a base URL that already ends in a slash without doubling the
        // slash.
        Assert.Equal("https://shop.example/p/tshirt", full[3].Text);

        // Without a cover, details or any link those parts are left out; a product URL wins over the slug.
        var bare = new ImportedProduct(product with { Slug = null }, "f", "f/m.json", "", []).BuildSendElements("https://shop.example/p/");
        // An empty cover path and no details leave out the image elements, and no slug means no
        // link even with a base URL, so only the text remains.
        Assert.Equal([ContentElementType.Text], bare.Select(element => element.Type));
        Assert.Equal("https://shop.example/item/9",
            ProductService.BuildProductLink(product with { ProductUrl = "https://shop.example/item/9" }, "https://shop.example/p/"));
        // With no base URL there is no link, even though the product has a slug.
        Assert.Null(ProductService.BuildProductLink(product, null));
    }
}
