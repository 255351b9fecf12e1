/*
 * Exercises FavoriteStore's text and image favorites and its title checks, writing under the
 * temporary home that TestEnvironment sets up. The first test runs one set of favorites through
 * save, rename, image replace and delete, so each assertion depends on the store state left by the
 * steps before it.
 */
using Bratetor.Services;

namespace Bratetor.Tests;

public class FavoriteStoreTests
{
    [Fact]
    public void FavoritesAreSavedRenamedReplacedAndDeleted()
    {
        var source = TestEnvironment.NewFolder();
        // The saved title comes back trimmed, so notice.Title is "공지" and the later lookup by that
        // title finds it.
        var notice = FavoriteStore.SaveText(" 공지 ", "첫 문구");
        FavoriteStore.SaveText("안내", "덮일 문구");
        Assert.Equal("공지", notice.Title);
        Assert.Equal("첫 문구", FavoriteStore.ReadText(FavoriteStore.ReadAll(FavoriteKind.Text).Single(item => item.Title == "공지")));

        // Renaming onto another title replaces that favorite.
        var renamed = FavoriteStore.Rename(notice, "안내");
        // Only one text favorite remains: the rename moved the first content onto the taken title
        // instead of adding a second entry.
        Assert.Equal(["안내"], FavoriteStore.ReadAll(FavoriteKind.Text).Select(item => item.Title));
        Assert.Equal("첫 문구", FavoriteStore.ReadText(renamed));
        Assert.True(FavoriteStore.Exists(FavoriteKind.Text, "안내"));

        // Each title keeps a single image file, whatever the new image's extension.
        var logo = FavoriteStore.SaveImage("로고", TestEnvironment.NewFile(source, "logo.PNG", "png"));
        var replaced = FavoriteStore.ReplaceImage(logo, TestEnvironment.NewFile(source, "logo2.jpg", "jpg"));
        Assert.Equal(["로고.jpg"], FavoriteStore.ReadAll(FavoriteKind.Image).Select(item => item.FileName));
        Assert.Equal("jpg", File.ReadAllText(replaced.Path));
        // A .pdf file is refused as an image favorite with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => FavoriteStore.SaveImage("문서", TestEnvironment.NewFile(source, "a.pdf")));

        FavoriteStore.Delete(replaced);
        FavoriteStore.Delete(renamed);
        Assert.Empty(FavoriteStore.ReadAll(FavoriteKind.Image));
        Assert.Empty(FavoriteStore.ReadAll(FavoriteKind.Text));
    }

    [Fact]
    public void TitlesThatCannotNameAFileAreRefused()
    {
        Assert.Null(FavoriteStore.ValidateTitle(" 인사말 "));
        Assert.Equal("제목을 입력하세요.", FavoriteStore.ValidateTitle("   "));
        // An over-length title, a path separator, a dot-only name and a trailing dot are each
        // rejected with some message; only the blank case's exact text is pinned.
        Assert.NotNull(FavoriteStore.ValidateTitle(new string('가', FavoriteStore.MaxTitleLength + 1)));
        Assert.NotNull(FavoriteStore.ValidateTitle("a/b"));
        Assert.NotNull(FavoriteStore.ValidateTitle(".."));
        Assert.NotNull(FavoriteStore.ValidateTitle("끝."));
        Assert.False(FavoriteStore.Exists(FavoriteKind.Text, ""));
    }
}
