/*
 * Keeps named reusable snippets as files under the user's Documents folder, images in one
 * subfolder and texts in another, with each file's base name serving as its title. Every write
 * passes its title through RequireValidTitle, which trims it and refuses empty, over-long or
 * file-name-unsafe titles. SaveImage and Rename delete same-titled images with other supported
 * extensions, so a title maps to one image file. ReadAll lists the folder again on each call, and
 * a FavoriteItem is only a snapshot of one path.
 */
using System.IO;
using System.Text;

namespace Bratetor.Services;

public enum FavoriteKind
{
    Image,
    Text
}

public sealed class FavoriteItem
{
    public FavoriteItem(FavoriteKind kind, string title, string path)
    {
        Kind = kind;
        Title = title;
        Path = path;
    }

    public FavoriteKind Kind { get; }
    public string Title { get; }
    public string Path { get; }
    /// <summary>
    /// FileName and Exists are worked out on each access, and Exists reads the disk each time.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Path);
    public bool Exists => File.Exists(Path);
}

public static class FavoriteStore
{
    private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    public const int MaxTitleLength = 60;
    public const string TextExtension = ".txt";

    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bratetor", "상용구");
    public static string ImageFolder => Path.Combine(Root, "이미지");
    public static string TextFolder => Path.Combine(Root, "문구");

    public static string FolderFor(FavoriteKind kind) =>
        kind == FavoriteKind.Image ? ImageFolder : TextFolder;

    public static List<FavoriteItem> ReadAll(FavoriteKind kind)
    {
        var folder = FolderFor(kind);
        if (!Directory.Exists(folder)) return new();
        // The title is the base name, so "a.b.txt" lists as "a.b"; the text folder accepts only
        // .txt, ignoring case.
        return Directory.EnumerateFiles(folder)
            .Where(path => kind == FavoriteKind.Image
                ? IsImage(path)
                : string.Equals(Path.GetExtension(path), TextExtension, StringComparison.OrdinalIgnoreCase))
            .Select(path => new FavoriteItem(kind, Path.GetFileNameWithoutExtension(path), path))
            .OrderBy(item => item.Title, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// An invalid title gives false instead of throwing, and the trimmed title is matched ignoring
    /// case.
    /// </summary>
    public static bool Exists(FavoriteKind kind, string title) =>
        ValidateTitle(title) is null && ReadAll(kind).Any(item => string.Equals(item.Title, title.Trim(), StringComparison.CurrentCultureIgnoreCase));

    public static string? ValidateTitle(string? title)
    {
        // Checks run in order and return the first error message, or null when the title passes.
        var trimmed = (title ?? "").Trim();
        if (trimmed.Length == 0) return "제목을 입력하세요.";
        if (trimmed.Length > MaxTitleLength) return $"제목은 {MaxTitleLength}자까지 입력할 수 있습니다.";
        if (trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "제목에 \\ / : * ? \" < > | 문자는 쓸 수 없습니다.";
        if (trimmed is "." or "..") return "사용할 수 없는 제목입니다.";
        var last = trimmed[^1];
        // Windows strips trailing dots and spaces from file names, so a title ending that way
        // would not match its saved file.
        if (last is ' ' or '.') return "제목은 마침표나 공백으로 끝날 수 없습니다.";
        return null;
    }

    public static FavoriteItem SaveImage(string title, string sourcePath)
    {
        var name = RequireValidTitle(title);
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("저장할 이미지 파일을 찾을 수 없습니다.", sourcePath);
        if (!IsImage(sourcePath)) throw new InvalidOperationException("지원하지 않는 이미지 형식입니다. jpg, png, gif, bmp, webp 파일을 선택하세요.");
        Directory.CreateDirectory(ImageFolder);
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        var target = Path.Combine(ImageFolder, name + extension);
        // When the source already is the target file, for example when re-saving the same
        // favorite, the copy is skipped, since copying a file onto itself would fail.
        if (!SamePath(sourcePath, target))
        {
            // Saving "logo.png" over an existing "logo.jpg" deletes the jpg, leaving one file for
            // the title.
            RemoveOtherImageFiles(name, extension);
            File.Copy(sourcePath, target, true);
        }
        return new(FavoriteKind.Image, name, target);
    }

    public static FavoriteItem SaveText(string title, string text)
    {
        var name = RequireValidTitle(title);
        Directory.CreateDirectory(TextFolder);
        var target = Path.Combine(TextFolder, name + TextExtension);
        // An existing text with the same title is overwritten.
        File.WriteAllText(target, text, Utf8NoBom);
        return new(FavoriteKind.Text, name, target);
    }

    /// <summary>
    /// Image items and missing files give an empty string.
    /// </summary>
    public static string ReadText(FavoriteItem item) =>
        item.Kind == FavoriteKind.Text && File.Exists(item.Path) ? File.ReadAllText(item.Path, Encoding.UTF8) : "";

    public static FavoriteItem Rename(FavoriteItem item, string newTitle)
    {
        var name = RequireValidTitle(newTitle);
        var folder = FolderFor(item.Kind);
        // The old extension is kept, so a rename never changes the file type.
        var extension = Path.GetExtension(item.Path);
        var target = Path.Combine(folder, name + extension);
        // File.Move does not overwrite, so a different file already holding the new name is
        // deleted first; SamePath ignores case, so renaming "Logo" to "logo" keeps the item's own
        // file.
        if (!SamePath(item.Path, target) && File.Exists(target)) File.Delete(target);
        // A change of letter case alone is still moved, so the file takes the new spelling.
        if (!string.Equals(item.Path, target, StringComparison.Ordinal)) File.Move(item.Path, target);
        if (item.Kind == FavoriteKind.Image) RemoveOtherImageFiles(name, extension);
        return new(item.Kind, name, target);
    }

    public static FavoriteItem ReplaceImage(FavoriteItem item, string sourcePath)
    {
        if (item.Kind != FavoriteKind.Image) throw new InvalidOperationException("이미지 상용구가 아닙니다.");
        // A source with another extension gives the item a new path, and the old image is deleted
        // by RemoveOtherImageFiles.
        return SaveImage(item.Title, sourcePath);
    }

    public static void Delete(FavoriteItem item)
    {
        // Deleting an item whose file is already gone does nothing.
        if (File.Exists(item.Path)) File.Delete(item.Path);
    }

    private static string RequireValidTitle(string? title)
    {
        var value = (title ?? "").Trim();
        var error = ValidateTitle(value);
        if (error is not null) throw new InvalidOperationException(error);
        return value;
    }

    private static void RemoveOtherImageFiles(string name, string keepExtension)
    {
        foreach (var extension in ImageExtensions)
        {
            // SaveImage passes a lower-cased extension while Rename passes the original one, hence
            // the case-insensitive match.
            if (string.Equals(extension, keepExtension, StringComparison.OrdinalIgnoreCase)) continue;
            var path = Path.Combine(ImageFolder, name + extension);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    private static bool SamePath(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    private static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
