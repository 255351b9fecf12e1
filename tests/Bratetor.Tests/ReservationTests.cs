/*
 * Covers reservation data kept on disk or in strings: ContentElementStore writing and reading a
 * job folder, the per-room signatures that tie a scheduled item to send-history lines, and
 * RoomList parsing. Files are created under TestEnvironment's temporary home.
 */
using Bratetor.Services;

namespace Bratetor.Tests;

public class ReservationTests
{
    [Fact]
    public void JobFolderKeepsImageGroupsAndTextsInOrderAndSurvivesRewritingItself()
    {
        var source = TestEnvironment.NewFolder();
        // The whitespace-only text is dropped on write, but numbering still counts its position,
        // so the last image element is numbered 04.
        var elements = new[]
        {
            new SendContentElement(ContentElementType.Image, [TestEnvironment.NewFile(source, "a.PNG"), TestEnvironment.NewFile(source, "b.jpg")], ""),
            new SendContentElement(ContentElementType.Text, null, "   "),
            new SendContentElement(ContentElementType.Text, null, "공지\n둘째 줄"),
            new SendContentElement(ContentElementType.Image, [TestEnvironment.NewFile(source, "c.gif")], ""),
        };
        var job = Path.Combine(TestEnvironment.NewFolder(), "20261213_1000_공지");

        ContentElementStore.Write(job, elements);
        var read = ContentElementStore.Read(job);

        Assert.Equal([ContentElementType.Image, ContentElementType.Text, ContentElementType.Image], read.Select(element => element.Type));
        // Images are renamed 요소_{element}_{image} with a lower-cased extension, so a.PNG becomes
        // 요소_01_01.png.
        Assert.Equal(["요소_01_01.png", "요소_01_02.jpg"], read[0].ImagePaths.Select(Path.GetFileName));
        Assert.Equal("공지\n둘째 줄", read[1].Text);
        Assert.Equal(["요소_04_01.gif"], read[2].ImagePaths.Select(Path.GetFileName));
        // Count gives (3, 1): three images across the elements and one text.
        Assert.Equal((3, 1), ContentElementStore.Count(read));

        // Saving an edit reads from the folder it rewrites.
        ContentElementStore.Write(job, [read[2], read[1]]);
        var rewritten = ContentElementStore.Read(job);
        Assert.Equal(["요소_01_01.gif"], rewritten[0].ImagePaths.Select(Path.GetFileName));
        Assert.Equal("공지\n둘째 줄", rewritten[1].Text);
        Assert.Equal(["요소_01_01.gif", "요소_02.txt", ContentElementStore.ManifestFileName],
            Directory.EnumerateFiles(job).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void FolderWithoutManifestIsReadInTheOlderLayout()
    {
        var job = TestEnvironment.NewFolder();
        TestEnvironment.NewFile(job, "b.png");
        TestEnvironment.NewFile(job, "커버.JPG");
        TestEnvironment.NewFile(job, "a.png");
        TestEnvironment.NewFile(job, "설명.txt", "예전 설명");

        // Without a manifest, the 커버 image comes first, the other images follow sorted by name,
        // and 설명.txt supplies the text.
        var read = ContentElementStore.Read(job);

        Assert.Equal(["커버.JPG"], read[0].ImagePaths.Select(Path.GetFileName));
        Assert.Equal(["a.png", "b.png"], read[1].ImagePaths.Select(Path.GetFileName));
        Assert.Equal("예전 설명", read[2].Text);
        // A folder that does not exist reads as an empty list instead of throwing.
        Assert.Empty(ContentElementStore.Read(Path.Combine(job, "없는 폴더")));
    }

    [Fact]
    public void TwoRoomReservationMatchesTheHistoryLineOfEachRoom()
    {
        var when = new DateTime(2026, 12, 24, 9, 30, 0);
        var item = new ScheduleItem(when, @"D:\Bratetor\작업 보관함\20261224_0930_공지\", "공지", "Room A; 둘째 방",
            "", "없음", 2, "1", "예약됨", false, null);
        var history = new[]
        {
            new SendHistoryItem(when.AddSeconds(5), "발송됨", when, @"d:\bratetor\작업 보관함\20261224_0930_공지", " ROOM A ", ""),
            new SendHistoryItem(when.AddSeconds(9), "발송됨", when, @"D:\Bratetor\작업 보관함\20261224_0930_공지", "둘째 방", ""),
        };

        // Each room yields one signature that matches its history line. The match holds despite
        // differences in path case, a trailing backslash, and padded or differently cased room
        // names.
        Assert.Equal(history.Select(line => line.Signature), item.Signatures);
        Assert.Equal(2, item.RoomCount);
        Assert.Equal("Room A 외 1곳", item.RoomSummary);
        // An empty room string still gives exactly one key.
        Assert.Single(ScheduleKey.ForEachRoom(when, "x", ""));
    }

    [Fact]
    public void RoomListReadsTypedAndStoredFormsAndRefusesUnusableInput()
    {
        // Rooms are split on line breaks and semicolons and trimmed. Blank and repeated names are
        // dropped, keeping the order of first appearance.
        var rooms = RoomList.Parse("방 하나\r\n방 둘; 방 하나 ;\n\n 방 셋 ");
        Assert.Equal(["방 하나", "방 둘", "방 셋"], rooms);
        var stored = RoomList.Join(rooms);
        Assert.Equal("방 하나; 방 둘; 방 셋", stored);
        Assert.Equal(rooms, RoomList.Parse(RoomList.ToInput(stored)));

        Assert.Null(RoomList.ValidateInput("방 하나"));
        Assert.Equal("보낼 채팅방 이름을 입력하세요.", RoomList.ValidateInput(" \n ; "));
        // A name containing "|" is refused.
        Assert.NotNull(RoomList.ValidateInput("방 하나\n방|둘"));
    }
}
