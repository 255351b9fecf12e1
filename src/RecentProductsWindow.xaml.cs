/*
 * Shows a paged, searchable list of recent manual products, grouped by ProductService, and hands
 * back the chosen product through SelectedProduct with DialogResult true. Every load goes through
 * LoadProductsAsync, which the Loaded, search button, Enter key and paging handlers all call; the
 * _isLoading flag makes a request made during a load return at once. The page, page size and total
 * that the service reports drive the paging buttons. Selecting a grid row fills the option box for
 * option groups, and the select button or a double-click turns the group and its chosen option
 * into the returned product.
 */
using Bratetor.Services;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace Bratetor;

public partial class RecentProductsWindow : Window
{
    private readonly ProductService _productService;
    private readonly string _accessToken;
    /// <summary>
    /// Cancelled and disposed in Window_Closed, so a request still in flight is cancelled when the
    /// dialog closes.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private int _page = 1;
    /// <summary>
    /// Starts at 50 but is replaced after each successful load by the page size the service
    /// returns.
    /// </summary>
    private int _pageSize = 50;
    private int _totalCount;
    /// <summary>
    /// While true, LoadProductsAsync returns immediately and the selection handlers leave the
    /// select button to SetLoadingState.
    /// </summary>
    private bool _isLoading;
    private IReadOnlyList<RecentManualProductGroup> _productGroups = [];

    /// <summary>사용자가 선택한 상품입니다.</summary>
    public RecentManualProduct? SelectedProduct { get; private set; }

    public RecentProductsWindow(ProductService productService, string accessToken)
    {
        _productService = productService;
        _accessToken = accessToken;
        InitializeComponent();
        // With page 1 and a total of zero, both paging buttons start disabled: 1 > 1 is false and
        // 0 > 1 * 50 is false.
        UpdatePagingControls();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadProductsAsync(1);
    }

    /// <summary>
    /// The page argument is only a request; the page actually shown comes from the result. The
    /// search text is read on each call, so paging keeps the current filter.
    /// </summary>
    private async Task LoadProductsAsync(int page)
    {
        if (_isLoading) return;
        _isLoading = true;
        SetLoadingState(true);
        try
        {
            var result = await _productService.GetRecentManualProductsAsync(
                _accessToken,
                page,
                _pageSize,
                SearchBox.Text,
                _lifetime.Token);
            // If the window was closed during the await, no controls are touched; the finally
            // block skips its reset for the same reason.
            if (!IsVisible) return;

            if (!result.Success || result.Page is null)
            {
                // On failure the total becomes zero, so the next button is disabled once loading
                // ends, while _page keeps its previous value.
                ProductsGrid.ItemsSource = null;
                _totalCount = 0;
                ResultSummaryText.Text = result.ErrorMessage ?? "상품 목록을 불러오지 못했습니다.";
                EmptyText.Visibility = Visibility.Visible;
                return;
            }

            _page = result.Page.Page;
            _pageSize = result.Page.PageSize;
            _totalCount = result.Page.TotalCount;
            // Grouping can leave fewer rows than products returned, which is why the summary
            // reports both the total and the displayed count.
            _productGroups = ProductService.GroupRecentManualProducts(result.Page.Products);
            ProductsGrid.ItemsSource = _productGroups;
            // Hides any option panel left from a group of the previous page.
            ConfigureOptions(null);
            EmptyText.Visibility = _productGroups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // For example, a total of 1234, 10 groups and page 2 give "상품 1,234개 · 표시 10개 · 2페이지"
            // in a culture that uses comma separators.
            ResultSummaryText.Text = _totalCount == 0
                ? "조회된 상품이 없습니다."
                : $"상품 {_totalCount:N0}개 · 표시 {_productGroups.Count:N0}개 · {_page}페이지";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Only a cancellation caused by _lifetime, meaning the window closed, is swallowed;
            // any other exception propagates.
            return;
        }
        finally
        {
            // After the window closes, _isLoading stays true, so no later load can start on the
            // closed window.
            if (IsVisible)
            {
                _isLoading = false;
                SetLoadingState(false);
            }
        }
    }

    private void SetLoadingState(bool isLoading)
    {
        LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        SearchBox.IsEnabled = !isLoading;
        // Enabled only when loading has ended and a product group is selected.
        SelectButton.IsEnabled = !isLoading && ProductsGrid.SelectedItem is RecentManualProductGroup;
        UpdatePagingControls();
    }

    private void UpdatePagingControls()
    {
        PreviousPageButton.IsEnabled = !_isLoading && _page > 1;
        // Enabled while items remain past this page: a total of 120 with a size of 50 enables it
        // on page 2 (120 > 100) but not on page 3 (120 > 150 is false).
        NextPageButton.IsEnabled = !_isLoading && _totalCount > _page * _pageSize;
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        await LoadProductsAsync(1);
    }

    private async void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        // Marks Enter as handled so the key press does not go on to other handlers after starting
        // the search.
        e.Handled = true;
        await LoadProductsAsync(1);
    }

    private async void PreviousPage_Click(object sender, RoutedEventArgs e)
    {
        // Math.Max keeps the requested page at 1 or above.
        await LoadProductsAsync(Math.Max(1, _page - 1));
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        await LoadProductsAsync(_page + 1);
    }

    private void ProductsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ProductsGrid.SelectedItem is not RecentManualProductGroup group)
        {
            ConfigureOptions(null);
            if (!_isLoading) SelectButton.IsEnabled = false;
            return;
        }

        ConfigureOptions(group);
        if (!_isLoading) SelectButton.IsEnabled = true;
    }

    private void ProductsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ProductsGrid.SelectedItem is not RecentManualProductGroup) return;
        SelectCurrentProduct();
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        SelectCurrentProduct();
    }

    private void SelectCurrentProduct()
    {
        if (ProductsGrid.SelectedItem is not RecentManualProductGroup group) return;

        // Option groups use the option chosen in OptionBox, other groups their representative;
        // with no option chosen, selected is null and nothing happens.
        var selected = group.IsOptionGroup ? OptionBox.SelectedItem as RecentManualProduct : group.Representative;
        if (selected is null) return;

        SelectedProduct = group.CreateImportProduct(selected);
        // Setting DialogResult closes the modal dialog, so ShowDialog returns true to the caller.
        DialogResult = true;
    }

    private void ConfigureOptions(RecentManualProductGroup? group)
    {
        if (group is null || !group.IsOptionGroup)
        {
            OptionsPanel.Visibility = Visibility.Collapsed;
            OptionBox.ItemsSource = null;
            return;
        }

        OptionsPanel.Visibility = Visibility.Visible;
        OptionLabelText.Text = $"옵션 선택 · {group.Options.Count}개";
        OptionBox.ItemsSource = group.Options;
        // Preselecting the representative lets the user confirm without picking an option first.
        OptionBox.SelectedItem = group.Representative;
    }

    private void OptionBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isLoading || ProductsGrid.SelectedItem is not RecentManualProductGroup) return;
        SelectButton.IsEnabled = OptionBox.SelectedItem is RecentManualProduct;
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Cancel comes before Dispose so a pending load observes the cancellation and exits
        // through the catch block.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
