/*
 * Drives ProductService over HTTP against the stub server that ApiServerFixture starts and shares
 * through the "web service" collection. It checks paging, search, grouping, and importing a
 * product into the Documents folder under the temporary home. The expected codes, totals and texts
 * come from the stub's data.
 */
using System.Text.Json;
using Bratetor.Services;

namespace Bratetor.Tests;

[Collection(WebServiceCollection.Name)]
public class ProductServiceTests
{
    private readonly ProductService _products = new();

    [Fact]
    public async Task RecentProductsArePagedSearchedAndGrouped()
    {
        // Page 1 passes a null search and page 2 an empty one, and both give the same unfiltered
        // listing of six products, split four and two.
        var first = await _products.GetRecentManualProductsAsync("access", 1, 4, null, CancellationToken.None);
        var second = await _products.GetRecentManualProductsAsync("access", 2, 4, "", CancellationToken.None);

        Assert.Equal((1, 4, 6), (first.Page!.Page, first.Page.PageSize, first.Page.TotalCount));
        Assert.Equal(["MUG-01", "TS-S", "TS-M", "TS-L"], first.Page.Products.Select(product => product.ProductCode));
        Assert.Equal(["CAL-2027", "BAG-01"], second.Page!.Products.Select(product => product.ProductCode));
        // The first product on page 2 shows the fixed text "가격 미정" instead of a won amount.
        Assert.Equal("가격 미정", second.Page.Products[0].SellingPriceDisplay);

        var groups = ProductService.GroupRecentManualProducts(first.Page.Products);
        Assert.Equal(["머그컵", "반팔 티셔츠"], groups.Select(group => group.Name));
        // The three TS- sizes on page 1 form one group, listed after the mug group, with TS-M as
        // its representative.
        Assert.Equal(("TS-M", 3), (groups[1].Representative.ProductCode, groups[1].Options.Count));

        // The search "ts-" matches the three upper-case TS codes, so the match ignores case.
        var found = await _products.GetRecentManualProductsAsync("access", 1, 50, "ts-", CancellationToken.None);
        Assert.Equal(3, found.Page!.TotalCount);
        // An empty access key does not throw; the result reports failure with a non-blank message
        // and no page.
        var refused = await _products.GetRecentManualProductsAsync("", 1, 50, null, CancellationToken.None);
        Assert.Equal((false, null), (refused.Success, refused.Page));
        Assert.False(string.IsNullOrWhiteSpace(refused.ErrorMessage));
    }

    [Fact]
    public async Task ImportedProductIsCopiedToThisPcAndBuildsItsMessage()
    {
        var page = await _products.GetRecentManualProductsAsync("access", 1, 50, "머그", CancellationToken.None);
        var product = ProductService.GroupRecentManualProducts(page.Page!.Products).Single().CreateImportProduct(page.Page.Products[0]);

        var import = await _products.ImportProductAsync(product);

        var imported = import.Product!;
        Assert.True(import.Success);
        Assert.StartsWith(Path.Combine(TestEnvironment.Home, "Documents", "Bratetor"), imported.ImportFolder);
        Assert.Equal(imported.ImportFolder, Path.GetDirectoryName(imported.CoverImagePath));
        // The cover is checked by its first four bytes, the PNG signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(imported.CoverImagePath)[..4]);
        Assert.True(File.Exists(Assert.Single(imported.DetailImagePaths)));
        using (var metadata = JsonDocument.Parse(File.ReadAllText(imported.MetadataPath)))
            Assert.Equal("MUG-01", metadata.RootElement.GetProperty("product").GetProperty("productCode").GetString());

        // Elements come as cover, details, text, link. The base URL has no trailing slash here,
        // yet the link still gets one before "mug-01".
        var elements = imported.BuildSendElements("https://shop.example/p");
        Assert.Equal([imported.CoverImagePath], elements[0].ImagePaths);
        Assert.Equal(imported.DetailImagePaths, elements[1].ImagePaths);
        Assert.StartsWith("머그컵" + Environment.NewLine + "가격: 12,000원", elements[2].Text);
        Assert.Contains("· 전자레인지 & 오븐 불가", elements[2].Text);
        Assert.Equal("https://shop.example/p/mug-01", elements[3].Text);
    }
}
