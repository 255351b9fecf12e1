using System.IO;

namespace Bratetor.Services;

public enum ContentElementType
{
    Image,
    Text
}

/// <summary>
/// One message part: a group of images sent together, or one text block. Equality stays by
/// reference, because the windows find and move elements with IndexOf and Move.
/// </summary>
public sealed class SendContentElement
{
    public SendContentElement(ContentElementType type, IEnumerable<string>? imagePaths, string text)
    {
        Type = type;
        // The paths are copied, so a caller's list can change without touching this element.
        ImagePaths = imagePaths?.ToList() ?? new List<string>();
        Text = text;
    }

    public ContentElementType Type { get; }
    public List<string> ImagePaths { get; }
    public string Text { get; }

    public SendContentElement Clone() => new(Type, ImagePaths, Text);

    /// <summary>
    /// The element lists bind the element itself, so this is the text a row shows.
    /// </summary>
    public override string ToString()
    {
        if (Type == ContentElementType.Image)
            return ImagePaths.Count == 0 ? "이미지 없음" : $"이미지 {ImagePaths.Count}장 · {Path.GetFileName(ImagePaths[0])}";
        var firstLine = Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        return "텍스트 · " + (firstLine ?? "(빈 문구)");
    }
}
