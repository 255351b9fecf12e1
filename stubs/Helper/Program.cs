// Stand-in of the sending helper bratetor-helper.exe that MainWindow starts with
// --config=<발송기설정.ini>. The real helper drives KakaoTalk, which cannot be had here: this one
// keeps the same rules (the signed permit, due lines, late and failed sends, history lines) and
// delivers by appending each message to a plain-text transcript of the room in the folder
// "카카오톡 대화" beside the history file.
using System.Globalization;
using System.Text;
using Bratetor;
using Bratetor.Services;

var configPath = args.FirstOrDefault(arg => arg.StartsWith("--config=", StringComparison.Ordinal))?["--config=".Length..].Trim('"');
if (string.IsNullOrWhiteSpace(configPath))
{
    Console.Error.WriteLine("사용법: bratetor-helper --config=<발송기설정.ini>");
    return 2;
}

while (true)
{
    // MainWindow rewrites the config on every change of rights, so it is read again each round.
    var config = File.Exists(configPath) ? ReadConfig(configPath) : new Dictionary<string, string>();
    if (HasValidPermit(config))
    {
        SendDueLines(config, Setting(config, "OneTimeScheduleFile"));
        if (Setting(config, "EnableSend") == "1") SendDueLines(config, Setting(config, "ScheduleFile"));
    }
    Thread.Sleep(TimeSpan.FromSeconds(Math.Max(1, int.TryParse(Setting(config, "PollSeconds"), out var poll) ? poll : 1)));
}

static Dictionary<string, string> ReadConfig(string path) => File.ReadLines(path, Encoding.UTF8)
    .Select(line => line.Split('=', 2))
    .Where(pair => pair.Length == 2)
    .GroupBy(pair => pair[0].Trim())
    .ToDictionary(group => group.Key, group => group.Last()[1].Trim());

static string Setting(Dictionary<string, string> config, string key) => config.TryGetValue(key, out var value) ? value : "";

static bool HasValidPermit(Dictionary<string, string> config)
{
    if (Setting(config, "CanAutoSend") != "1" || Setting(config, "PermitMachineId") != SendPermit.MachineId) return false;
    if (!TryParseUtc(Setting(config, "PermitExpiresAt"), out var expiresAt) || !TryParseUtc(Setting(config, "PermitIssuedUtc"), out var issuedAt)) return false;
    return Setting(config, "PermitSignature") == SendPermit.Sign(expiresAt, issuedAt) && expiresAt > DateTimeOffset.UtcNow;
}

static bool TryParseUtc(string value, out DateTimeOffset result) => DateTimeOffset.TryParseExact(value, "yyyyMMddHHmmss",
    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out result);

static void SendDueLines(Dictionary<string, string> config, string scheduleFile)
{
    var historyFile = Setting(config, "HistoryFile");
    if (scheduleFile.Length == 0 || historyFile.Length == 0 || !File.Exists(scheduleFile)) return;
    var maxLate = TimeSpan.FromMinutes(int.TryParse(Setting(config, "MaxLateMinutes"), out var minutes) ? minutes : 10);
    var sent = File.Exists(historyFile)
        ? File.ReadLines(historyFile, Encoding.UTF8).Select(line => line.Split('|', StringSplitOptions.TrimEntries))
            .Where(fields => fields.Length >= 6).Select(fields => Key(fields[2], fields[3], fields[4])).ToHashSet()
        : [];
    var now = DateTime.Now;
    // Lines of one time go out plain first, then each sequence group in its order, as the app saves them.
    var due = File.ReadLines(scheduleFile, Encoding.UTF8)
        .Select(line => line.Split('|', StringSplitOptions.TrimEntries))
        .Where(fields => fields.Length >= 2)
        .Select(fields => (Fields: fields, When: DateTime.TryParseExact(fields[0], ["yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var when) ? when : DateTime.MaxValue))
        .Where(line => line.When <= now)
        .OrderBy(line => line.When)
        .ThenBy(line => line.Fields.Length > 3 ? line.Fields[3] : "", StringComparer.OrdinalIgnoreCase)
        .ThenBy(line => line.Fields.Length > 4 && int.TryParse(line.Fields[4], out var order) ? order : 0)
        .ToList();
    foreach (var (fields, when) in due)
    {
        var folder = fields[1];
        // A line without rooms stands for the room "1", as the app lists it.
        var rooms = RoomList.Parse(fields.Length >= 3 && fields[2].Length > 0 ? fields[2] : "1").Where(room => !sent.Contains(Key($"{when:yyyyMMddHHmmss}", folder, room))).ToList();
        if (rooms.Count == 0) continue;
        var elements = ContentElementStore.Read(folder);
        foreach (var room in rooms)
        {
            var (result, detail) = now - when > maxLate ? ("미발송", $"예약 시각보다 {(int)(now - when).TotalMinutes}분 늦어 보내지 않았습니다.")
                : elements.Count == 0 ? ("발송 실패", Directory.Exists(folder) ? "보낼 이미지나 문구가 작업 폴더에 없습니다." : "작업 폴더를 찾을 수 없습니다.")
                : ("발송됨", Deliver(historyFile, room, elements));
            File.AppendAllText(historyFile,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {result} | {when:yyyyMMddHHmmss} | {folder} | {room} | {detail}{Environment.NewLine}",
                new UTF8Encoding(false));
            sent.Add(Key($"{when:yyyyMMddHHmmss}", folder, room));
        }
    }
}

// The same matching form as SendHistoryItem.Signature in the app.
static string Key(string scheduledAt, string folder, string room) =>
    $"{scheduledAt}|{folder.TrimEnd('\\', '/').ToLowerInvariant()}|{room.Trim().ToLowerInvariant()}";

static string Deliver(string historyFile, string room, List<SendContentElement> elements)
{
    var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(historyFile))!, "카카오톡 대화");
    Directory.CreateDirectory(folder);
    var name = string.Concat(room.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    var transcript = new StringBuilder($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]{Environment.NewLine}");
    foreach (var element in elements)
        transcript.AppendLine(element.Type == ContentElementType.Image
            ? "(이미지) " + string.Join(", ", element.ImagePaths.Select(Path.GetFileName))
            : element.Text);
    File.AppendAllText(Path.Combine(folder, name + ".txt"), transcript.ToString(), new UTF8Encoding(false));
    var (images, texts) = ContentElementStore.Count(elements);
    return $"이미지 {images}장 · 텍스트 {texts}개 전송";
}
