using Microsoft.Win32;
using Bratetor.Services;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bratetor;

public partial class ContentElementWindow : Window
{
    /// <summary>
    /// Stays null until the user picks a type, and while null the confirm button stays disabled.
    /// </summary>
    private ContentElementType? _selectedType;
    /// <summary>
    /// Set when a saved image is loaded or saved. Saving again under its own title then replaces
    /// that entry without asking.
    /// </summary>
    private FavoriteItem? _loadedImageFavorite;
    /// <summary>
    /// The same as above for phrases. It is cleared whenever the text box becomes blank.
    /// </summary>
    private FavoriteItem? _loadedTextFavorite;
    private readonly List<string> _imagePaths = [];

    public ContentElementWindow(SendContentElement? existing = null)
    {
        InitializeComponent();
        // Runs before the early return, so both combo boxes are filled in add mode and in edit
        // mode.
        RefreshFavorites();
        if (existing is null)
            return;
        Title = "요소 수정";
        HeadingText.Text = "요소 내용 수정";
        ConfirmButton.Content = "변경 적용";
        if (existing.Type == ContentElementType.Image)
        {
            SelectType(ContentElementType.Image);
            // Paths are added to this window's own list, so removals here act on that list and not
            // on the one passed in.
            _imagePaths.AddRange(existing.ImagePaths);
            RefreshImages();
        }
        else
        {
            SelectType(ContentElementType.Text);
            ContentTextBox.Text = existing.Text;
        }
        // SelectType already ran before the paths or text were filled in, so the confirm state is
        // checked again here.
        UpdateConfirmState();
    }

    public SendContentElement Result { get; private set; } = null!;

    private void ImageType_Click(object sender, RoutedEventArgs e) => SelectType(ContentElementType.Image);

    private void TextType_Click(object sender, RoutedEventArgs e) => SelectType(ContentElementType.Text);

    private void SelectType(ContentElementType type)
    {
        _selectedType = type;
        EmptyPanel.Visibility = Visibility.Collapsed;
        ImagePanel.Visibility = type == ContentElementType.Image ? Visibility.Visible : Visibility.Collapsed;
        TextPanel.Visibility = type == ContentElementType.Text ? Visibility.Visible : Visibility.Collapsed;
        ImageTypeButton.Background = type == ContentElementType.Image ? new SolidColorBrush(Color.FromRgb(234, 243, 255)) : Brushes.White;
        ImageTypeButton.BorderBrush = type == ContentElementType.Image ? new SolidColorBrush(Color.FromRgb(0, 102, 214)) : new SolidColorBrush(Color.FromRgb(148, 163, 184));
        TextTypeButton.Background = type == ContentElementType.Text ? new SolidColorBrush(Color.FromRgb(234, 243, 255)) : Brushes.White;
        TextTypeButton.BorderBrush = type == ContentElementType.Text ? new SolidColorBrush(Color.FromRgb(0, 102, 214)) : new SolidColorBrush(Color.FromRgb(148, 163, 184));
        UpdateConfirmState();
    }

    private void BrowseImages_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "이미지 파일|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp|모든 파일|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true)
            return;
        // Files picked under the all-files filter are still dropped unless their extension is
        // listed. A path already listed is skipped even if it differs only in case.
        foreach (var path in dialog.FileNames.Where(IsImage))
        {
            if (!_imagePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                _imagePaths.Add(path);
        }
        RefreshImages();
        UpdateConfirmState();
    }

    private void ContentTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Once the text is blank, a later save is no longer offered as a replacement of the loaded
        // phrase.
        if (string.IsNullOrWhiteSpace(ContentTextBox.Text))
            _loadedTextFavorite = null;
        UpdateConfirmState();
    }

    private void RemoveImage_Click(object sender, RoutedEventArgs e)
    {
        if (ImageList.SelectedIndex < 0) return;
        _imagePaths.RemoveAt(ImageList.SelectedIndex);
        // Removing the last image unlinks the loaded favorite for the same reason.
        if (_imagePaths.Count == 0)
            _loadedImageFavorite = null;
        RefreshImages();
        UpdateConfirmState();
    }

    private void ImageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var hasSelection = SelectedImagePath is not null;
        PreviewImageButton.IsEnabled = hasSelection;
        OpenImageFolderButton.IsEnabled = hasSelection;
        // Saving an image favorite needs a selected row, because only the selected path gets
        // saved.
        SaveImageFavoriteButton.IsEnabled = hasSelection;
    }

    private void PreviewImage_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedImagePath is not { } path || !File.Exists(path))
        {
            NoticeDialog.Show(this, "선택한 이미지 파일을 찾을 수 없습니다. 작업 보관함에서 파일이 삭제되었는지 확인하세요.", "이미지 미리보기");
            return;
        }
        var dialog = new ImagePreviewWindow(path) { Owner = this };
        dialog.ShowDialog();
    }

    private void OpenImageFolder_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedImagePath is not { } path || !File.Exists(path))
        {
            NoticeDialog.Show(this, "선택한 이미지 파일을 찾을 수 없습니다. 작업 보관함에서 파일이 삭제되었는지 확인하세요.", "폴더 열기");
            return;
        }
        // The path is quoted so that explorer treats a path with spaces or commas as one argument
        // to /select.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    }

    private void RefreshImages(int? selectIndex = null)
    {
        // Clearing the source first makes the list rebuild even when the new source looks the
        // same. Row N always shows the file name of _imagePaths[N].
        ImageList.ItemsSource = null;
        ImageList.ItemsSource = _imagePaths.Select(Path.GetFileName).ToList();
        // With no index given, the first row is selected. That raises SelectionChanged, which
        // enables the preview, folder and save buttons.
        ImageList.SelectedIndex = selectIndex ?? (_imagePaths.Count > 0 ? 0 : -1);
        ImageHelpText.Text = _imagePaths.Count == 0 ? "이미지를 1장 이상 선택하세요." : $"선택한 이미지 {_imagePaths.Count}장";
    }

    /// <summary>
    /// The index is bounds-checked because the selection can briefly point past a shortened list.
    /// </summary>
    private string? SelectedImagePath => ImageList.SelectedIndex is var index && index >= 0 && index < _imagePaths.Count ? _imagePaths[index] : null;

    private void UpdateConfirmState()
    {
        // TextChanged can fire while InitializeComponent is still running, before ConfirmButton
        // has been assigned.
        if (ConfirmButton is null)
            return;
        ConfirmButton.IsEnabled = _selectedType switch
        {
            ContentElementType.Image => _imagePaths.Count > 0,
            ContentElementType.Text => !string.IsNullOrWhiteSpace(ContentTextBox.Text),
            _ => false
        };
    }

    private void RefreshFavorites()
    {
        var images = FavoriteStore.ReadAll(FavoriteKind.Image);
        ImageFavoriteBox.ItemsSource = images;
        ImageFavoriteBox.SelectedIndex = images.Count > 0 ? 0 : -1;
        ImageFavoriteBox.IsEnabled = images.Count > 0;
        ImageFavoriteBox.ToolTip = images.Count == 0
            ? "저장해 둔 상용이미지가 없습니다. [상용이미지 저장]으로 추가하세요."
            : "저장해 둔 상용이미지";
        LoadImageFavoriteButton.IsEnabled = images.Count > 0;
        SaveImageFavoriteButton.IsEnabled = SelectedImagePath is not null;

        var texts = FavoriteStore.ReadAll(FavoriteKind.Text);
        TextFavoriteBox.ItemsSource = texts;
        TextFavoriteBox.SelectedIndex = texts.Count > 0 ? 0 : -1;
        TextFavoriteBox.IsEnabled = texts.Count > 0;
        TextFavoriteBox.ToolTip = texts.Count == 0
            ? "저장해 둔 상용문구가 없습니다. [상용문구 저장]으로 추가하세요."
            : "저장해 둔 상용문구";
        LoadTextFavoriteButton.IsEnabled = texts.Count > 0;
    }

    private void LoadImageFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (ImageFavoriteBox.SelectedItem is not FavoriteItem item)
            return;
        // The saved file is gone. The user is warned and the list is re-read so it shows what is
        // actually stored.
        if (!File.Exists(item.Path))
        {
            NoticeDialog.Show(this, "상용이미지 파일을 찾을 수 없습니다. 상용구 관리에서 다시 저장하세요.", "상용이미지 불러오기", MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshFavorites();
            return;
        }
        if (!_imagePaths.Contains(item.Path, StringComparer.OrdinalIgnoreCase))
            _imagePaths.Add(item.Path);
        _loadedImageFavorite = item;
        RefreshImages();
        UpdateConfirmState();
    }

    private void SaveImageFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedImagePath is not { } imagePath)
        {
            NoticeDialog.Show(this, "목록에서 상용이미지로 저장할 이미지를 먼저 선택하세요.", "상용이미지 저장");
            return;
        }
        var (replacing, message, defaultTitle) = ImageSavePlan(imagePath);
        var title = FavoriteTitleWindow.Ask(this, "상용이미지 저장", message, defaultTitle);
        if (title is null)
            return;
        // No overwrite prompt is shown when the title matches the loaded favorite's own title. Any
        // other title that already exists needs a Yes.
        if (!IsSameTitle(replacing?.Title, title) && FavoriteStore.Exists(FavoriteKind.Image, title)
            && !ConfirmFavoriteOverwrite(title, "상용이미지"))
            return;
        SaveImageFavorite(title);
    }

    private (FavoriteItem? Replacing, string Message, string DefaultTitle) ImageSavePlan(string imagePath)
    {
        // The save counts as a replacement only if the selected image is the loaded favorite's
        // file. Selecting any other image starts a new favorite.
        var replacing = _loadedImageFavorite is not null
            && string.Equals(_loadedImageFavorite.Path, imagePath, StringComparison.OrdinalIgnoreCase)
            ? _loadedImageFavorite
            : null;
        if (replacing is not null)
        {
            return (replacing,
                $"불러온 상용이미지입니다. 제목을 그대로 두면 '{replacing.Title}'의 이미지만 바뀌고, 다른 제목을 입력하면 새 상용이미지로 저장됩니다.",
                replacing.Title);
        }
        return (null, "이미지 간단 설명(제목)을 입력하세요. 제목은 상용이미지 목록에 표시됩니다.",
            Path.GetFileNameWithoutExtension(imagePath));
    }

    private void SaveImageFavorite(string title)
    {
        try
        {
            // The source is read before saving, because RefreshFavorites and RefreshImages below
            // can change the selection.
            var source = SelectedImagePath;
            var item = FavoriteStore.SaveImage(title, source);
            _loadedImageFavorite = item;
            // The list entry is pointed at the stored copy of the file, and the same row stays
            // selected.
            UseManagedCopy(source, item);
            RefreshFavorites();
            SelectFavorite(ImageFavoriteBox, item);
        }
        catch (Exception error)
        {
            NoticeDialog.Show(this, $"상용이미지를 저장하지 못했습니다.\n\n{error.Message}", "상용이미지 저장", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UseManagedCopy(string? source, FavoriteItem item)
    {
        if (source is null || string.Equals(source, item.Path, StringComparison.OrdinalIgnoreCase))
            return;
        var index = _imagePaths.FindIndex(path => string.Equals(path, source, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return;
        _imagePaths[index] = item.Path;
        RefreshImages(index);
    }

    private void LoadTextFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (TextFavoriteBox.SelectedItem is not FavoriteItem item)
            return;
        var content = FavoriteStore.ReadText(item);
        // An empty result is treated as unreadable, so an empty phrase can never be loaded.
        if (content.Length == 0)
        {
            NoticeDialog.Show(this, "상용문구 파일을 읽을 수 없습니다. 상용구 관리에서 다시 저장하세요.", "상용문구 불러오기", MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshFavorites();
            return;
        }
        ContentTextBox.Text = content;
        _loadedTextFavorite = item;
        ContentTextBox.Focus();
        // Putting the caret at the end lets the user keep typing after the loaded phrase.
        ContentTextBox.CaretIndex = ContentTextBox.Text.Length;
    }

    private void SaveTextFavorite_Click(object sender, RoutedEventArgs e)
    {
        var text = ContentTextBox.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            NoticeDialog.Show(this, "상용문구로 저장할 문구를 먼저 입력하세요.", "상용문구 저장");
            return;
        }
        var (replacing, message, defaultTitle) = TextSavePlan();
        var title = FavoriteTitleWindow.Ask(this, "상용문구 저장", message, defaultTitle);
        if (title is null)
            return;
        // For phrases, any loaded favorite counts as the one being replaced. Matching content is
        // not required.
        if (!IsSameTitle(replacing?.Title, title) && FavoriteStore.Exists(FavoriteKind.Text, title)
            && !ConfirmFavoriteOverwrite(title, "상용문구"))
            return;
        SaveTextFavorite(title, text);
    }

    private (FavoriteItem? Replacing, string Message, string DefaultTitle) TextSavePlan()
    {
        var replacing = _loadedTextFavorite;
        if (replacing is not null)
        {
            return (replacing,
                $"불러온 상용문구입니다. 제목을 그대로 두면 '{replacing.Title}'의 내용만 바뀌고, 다른 제목을 입력하면 새 상용문구로 저장됩니다.",
                replacing.Title);
        }
        return (null, "상용문구 설명(제목)을 입력하세요. 제목은 상용문구 목록에 표시됩니다.", SuggestTitle(ContentTextBox.Text));
    }

    private void SaveTextFavorite(string title, string text)
    {
        try
        {
            var item = FavoriteStore.SaveText(title, text);
            _loadedTextFavorite = item;
            RefreshFavorites();
            SelectFavorite(TextFavoriteBox, item);
        }
        catch (Exception error)
        {
            NoticeDialog.Show(this, $"상용문구를 저장하지 못했습니다.\n\n{error.Message}", "상용문구 저장", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ManageFavorites_Click(object sender, RoutedEventArgs e)
    {
        new FavoriteManagerWindow { Owner = this }.ShowDialog();
        // The manager may rename or delete entries, so both lists are read again.
        RefreshFavorites();
    }

    private bool ConfirmFavoriteOverwrite(string title, string label)
    {
        var result = NoticeDialog.Show(this,
            $"같은 제목의 {label}가 이미 있습니다.\n\n'{title}' 항목을 지금 내용으로 바꿀까요?",
            "덮어쓰기 확인", MessageBoxButton.YesNo, MessageBoxImage.Question);
        return result == MessageBoxResult.Yes;
    }

    private static void SelectFavorite(ComboBox box, FavoriteItem item)
    {
        if (box.ItemsSource is not IEnumerable<FavoriteItem> items)
            return;
        // The lists are re-read after each save, so entries are matched by path and not by
        // reference.
        box.SelectedItem = items.FirstOrDefault(candidate =>
            string.Equals(candidate.Path, item.Path, StringComparison.OrdinalIgnoreCase));
    }

    private static string SuggestTitle(string text)
    {
        var oneLine = text.Replace("\r", " ").Replace("\n", " ").Trim();
        // Line breaks become spaces and the result is cut at 30 characters. For example, a
        // 45-character phrase gives its first 30 characters.
        return oneLine.Length <= 30 ? oneLine : oneLine[..30];
    }

    /// <summary>
    /// A null loaded title never matches, so the existence check always runs for new favorites.
    /// </summary>
    private static bool IsSameTitle(string? loadedTitle, string title)
        => loadedTitle is not null && string.Equals(loadedTitle, title, StringComparison.CurrentCultureIgnoreCase);

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // An image element gets this window's path list and empty text. A text element gets null
        // paths and the raw text, untrimmed.
        Result = _selectedType == ContentElementType.Image
            ? new SendContentElement(ContentElementType.Image, _imagePaths, "")
            : new SendContentElement(ContentElementType.Text, null, ContentTextBox.Text);
        DialogResult = true;
    }

    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp"];

    private static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
