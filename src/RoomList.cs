namespace Bratetor;

/// <summary>
/// Chat rooms are typed one per line and stored on one line joined by "; " (schedule file field,
/// 설정.ini ChatRoom and the one-time send file).
/// </summary>
public static class RoomList
{
    private const string StoredSeparator = "; ";

    /// <summary>
    /// Reads both the typed and the stored form: repeats differing only in case are dropped and
    /// the first spelling keeps its place.
    /// </summary>
    public static List<string> Parse(string? text) =>
        (text ?? "").Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static string Join(IEnumerable<string> rooms) => string.Join(StoredSeparator, rooms);

    public static string? ValidateInput(string? text)
    {
        var rooms = Parse(text);
        if (rooms.Count == 0) return "보낼 채팅방 이름을 입력하세요.";
        // '|' separates the fields of every schedule file, so a room holding it would shift them.
        var invalid = rooms.FirstOrDefault(room => room.Contains('|'));
        return invalid is null ? null : $"채팅방 이름에는 | 문자를 사용할 수 없습니다: {invalid}";
    }

    public static string ToInput(string stored) => string.Join(Environment.NewLine, Parse(stored));

    public static int Count(string stored) => Parse(stored).Count;

    public static string Summary(string stored)
    {
        var rooms = Parse(stored);
        return rooms.Count <= 1 ? rooms.FirstOrDefault() ?? "" : $"{rooms[0]} 외 {rooms.Count - 1}곳";
    }
}
