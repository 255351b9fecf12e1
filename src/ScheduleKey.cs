namespace Bratetor;

/// <summary>
/// Keys that match a schedule line to its history lines; built through SendHistoryItem so both
/// sides share one form.
/// </summary>
public static class ScheduleKey
{
    public static string For(DateTime when, string folder, string chatRoom) =>
        new SendHistoryItem(when, "", when, folder, chatRoom, "").Signature;

    /// <summary>
    /// One key per room; never empty, because LoadSchedules reads the last matched result.
    /// </summary>
    public static List<string> ForEachRoom(DateTime when, string folder, string chatRoom)
    {
        var keys = RoomList.Parse(chatRoom).Select(room => For(when, folder, room)).ToList();
        return keys.Count > 0 ? keys : [For(when, folder, chatRoom)];
    }
}
