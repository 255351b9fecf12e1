/*
 * Checks SendPermit's signature and machine id format, and that AllMentionDetector acts only on
 * its own command-line switch.
 */
namespace Bratetor.Tests;

public class StartupAndPermitTests
{
    [Fact]
    public void PermitSignatureIsStableAndCoversBothTimes()
    {
        var expires = new DateTimeOffset(2026, 12, 16, 10, 0, 0, TimeSpan.FromHours(9));
        var issued = expires.AddHours(-72);

        // The signature depends on the instants, not the offset, and changes when either time
        // moves by one second.
        Assert.Equal(SendPermit.Sign(expires, issued), SendPermit.Sign(expires.ToUniversalTime(), issued));
        Assert.NotEqual(SendPermit.Sign(expires, issued), SendPermit.Sign(expires.AddSeconds(1), issued));
        Assert.NotEqual(SendPermit.Sign(expires, issued), SendPermit.Sign(expires, issued.AddSeconds(1)));
        Assert.Matches("^[0-9A-F]{16}$", SendPermit.MachineId);
    }

    [Fact]
    public void AllMentionCommandReportsByExitCodeAndOtherArgumentsLeaveStartupAlone()
    {
        var folder = TestEnvironment.NewFolder();
        int? Detect(string text) => AllMentionDetector.Run(["--detect-all-mention", TestEnvironment.NewFile(folder, "m.txt", text)]);

        // Exit code 1 means an all-mention was found and 0 none. The @ mention must stand on its
        // own, so a mail address and longer words do not count.
        Assert.Equal(1, Detect("오늘 공지입니다 @모두 확인해 주세요"));
        Assert.Equal(1, Detect("(@ALL)"));
        Assert.Equal(0, Detect("mail@all.com @allday @모두들"));
        // A missing message file gives exit code 2.
        Assert.Equal(2, AllMentionDetector.Run(["--detect-all-mention", Path.Combine(folder, "없음.txt")]));
        // Null means the arguments are not for the detector, so startup goes on as usual.
        Assert.Null(AllMentionDetector.Run(["cyvonoautomation://password-reset?token=abc"]));
        Assert.Null(AllMentionDetector.Run([]));
    }
}
