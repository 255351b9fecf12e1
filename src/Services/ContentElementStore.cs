/*
 * Saves and loads an ordered list of content elements in a folder, where each element is either a
 * group of images or a block of text. Write first copies every element's files into a fresh temp
 * folder under sequential names. It then deletes the folder's earlier image, text and element
 * files, copies the staged files in, and writes a manifest whose lines read "I|name|name…" or
 * "T|name". Read replays that manifest in order; when a folder has no manifest, ReadLegacy builds
 * elements from fixed file names instead.
 */
using System.IO;
using System.Text;

namespace Bratetor.Services;

public static class ContentElementStore
{
    public const string ManifestFileName = "콘텐츠순서.txt";
    private static readonly string[] ImageExtensions = {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp"
    };

    public static List<SendContentElement> Read(string folder)
    {
        // A missing folder gives an empty list rather than an exception.
        if (!Directory.Exists(folder)) return new();
        var manifest = Path.Combine(folder, ManifestFileName);
        if (File.Exists(manifest))
        {
            var result = new List<SendContentElement>();
            foreach (var line in File.ReadLines(manifest, Encoding.UTF8))
            {
                // Fields are trimmed and empty ones dropped, so "I||a.png" becomes ["I","a.png"];
                // a line holding only a tag, or a blank line, is skipped.
                var parts = line.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length < 2) continue;
                if (parts[0].Equals("I", StringComparison.OrdinalIgnoreCase))
                {
                    // Listed images that no longer exist are dropped quietly, and if none remain
                    // the line adds no element.
                    var images = parts.Skip(1).Select(name => Path.Combine(folder, name)).Where(File.Exists).ToList();
                    if (images.Count > 0) result.Add(new(ContentElementType.Image, images, ""));
                }
                else if (parts[0].Equals("T", StringComparison.OrdinalIgnoreCase))
                {
                    var path = Path.Combine(folder, parts[1]);
                    if (File.Exists(path)) result.Add(new(ContentElementType.Text, null, File.ReadAllText(path, Encoding.UTF8)));
                }
            }
            return result;
        }
        return ReadLegacy(folder);
    }

    public static void Write(string folder, IEnumerable<SendContentElement> sourceElements)
    {
        Directory.CreateDirectory(folder);
        var elements = sourceElements.Select(element => element.Clone()).ToList();
        // Staging in temp matters because ImagePaths may point at files inside this same folder,
        // for example after a Read; copying them out first keeps them available after the deletion
        // step below removes them.
        var temp = Path.Combine(Path.GetTempPath(), "bratetor-content-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var manifest = new List<string>();
            for (var index = 0; index < elements.Count; index++)
            {
                var element = elements[index];
                if (element.Type == ContentElementType.Image)
                {
                    var names = new List<string>();
                    var imageIndex = 1;
                    foreach (var path in element.ImagePaths.Where(File.Exists))
                    {
                        // For the third element's second image "x.PNG" the name is "요소_03_02.png";
                        // index counts every element, so skipped elements leave gaps in the
                        // numbering.
                        var name = $"요소_{index + 1:D2}_{imageIndex++:D2}{Path.GetExtension(path).ToLowerInvariant()}";
                        File.Copy(path, Path.Combine(temp, name), true);
                        names.Add(name);
                    }
                    // An image element whose files are all missing writes no manifest line.
                    if (names.Count > 0) manifest.Add("I|" + string.Join('|', names));
                }
                else if (!string.IsNullOrWhiteSpace(element.Text))
                {
                    var name = $"요소_{index + 1:D2}.txt";
                    File.WriteAllText(Path.Combine(temp, name), element.Text, new UTF8Encoding(false));
                    manifest.Add("T|" + name);
                }
            }
            // Old images, the legacy text file, the old manifest and earlier element files are
            // removed so stale numbered files do not linger; any other files in the folder are
            // kept.
            foreach (var oldFile in Directory.EnumerateFiles(folder).Where(path =>
                IsImage(path) || Path.GetFileName(path).Equals("설명.txt", StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileName(path).Equals(ManifestFileName, StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileName(path).StartsWith("요소_", StringComparison.OrdinalIgnoreCase)))
                File.Delete(oldFile);
            foreach (var source in Directory.EnumerateFiles(temp))
                File.Copy(source, Path.Combine(folder, Path.GetFileName(source)), true);
            // The manifest is written last, as UTF-8 without BOM and with no trailing newline.
            File.WriteAllText(Path.Combine(folder, ManifestFileName), string.Join(Environment.NewLine, manifest), new UTF8Encoding(false));
        }
        finally
        {
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }

    public static (int images, int texts) Count(IEnumerable<SendContentElement> elements)
    {
        var list = elements.ToList();
        // Images are counted per file across all image elements, while texts are counted per
        // element.
        return (list.Where(x => x.Type == ContentElementType.Image).Sum(x => x.ImagePaths.Count), list.Count(x => x.Type == ContentElementType.Text));
    }

    private static List<SendContentElement> ReadLegacy(string folder)
    {
        var list = new List<SendContentElement>();
        // The legacy lead image is any supported image whose base name matches, ignoring case; if
        // several match, the first enumerated one is used.
        var cover = Directory.EnumerateFiles(folder).FirstOrDefault(path =>
            IsImage(path) && Path.GetFileNameWithoutExtension(path).Equals("커버", StringComparison.OrdinalIgnoreCase));
        if (cover is not null) list.Add(new(ContentElementType.Image, new List<string> { cover }, ""));
        var others = Directory.EnumerateFiles(folder).Where(path =>
            IsImage(path) && !Path.GetFileNameWithoutExtension(path).Equals("커버", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path).ToList();
        if (others.Count > 0) list.Add(new(ContentElementType.Image, others, ""));
        var text = Path.Combine(folder, "설명.txt");
        if (File.Exists(text))
        {
            var content = File.ReadAllText(text, Encoding.UTF8);
            if (!string.IsNullOrWhiteSpace(content)) list.Add(new(ContentElementType.Text, null, content));
        }
        return list;
    }

    /// <summary>
    /// Path.GetExtension includes the dot, and the match ignores case, so ".PNG" counts.
    /// </summary>
    private static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
