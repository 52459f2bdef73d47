using FendeTro.Services;

namespace FendeTro.Tests;

[Collection("LocalFolder")]
public class BookmarkServiceTests
{
    public BookmarkServiceTests() => new BookmarkService().WipePermanent();

    [Fact]
    public void AddNormalizesAndKeepsOneBookmarkPerAddress()
    {
        var bookmarks = new BookmarkService();
        var first = bookmarks.Add("", "Example.ORG/news#part");
        Assert.NotNull(first);
        Assert.Equal("https://example.org/news", first!.Url);
        Assert.Equal("example.org", first.Name);

        Assert.Same(first, bookmarks.Add("Again", "https://example.org/news"));
        Assert.Null(bookmarks.Add("Bad", "not an address"));
        Assert.Null(bookmarks.Add("Mail", "mailto:someone@example.org"));
        Assert.Single(bookmarks.GetAll());
    }

    [Fact]
    public void UpdateAndRemoveByIdAndByAddress()
    {
        var bookmarks = new BookmarkService();
        var a = bookmarks.Add("A", "https://a.example/")!;
        var b = bookmarks.Add("B", "https://b.example/")!;
        Assert.NotEqual(a.Id, b.Id);

        Assert.True(bookmarks.Update(a.Id, "A2", "a2.example"));
        Assert.Equal(("A2", "https://a2.example/"), (a.Name, a.Url));
        Assert.False(bookmarks.Update(a.Id, "A3", "https://b.example/"));
        Assert.False(bookmarks.Update(a.Id, "A3", "nonsense"));
        Assert.False(bookmarks.Update(999, "X", "https://x.example/"));

        Assert.True(bookmarks.Remove("b.example"));
        Assert.False(bookmarks.Remove(b.Id));
        Assert.True(bookmarks.Remove(a.Id));
        Assert.Empty(bookmarks.GetAll());
    }

    [Fact]
    public async Task BookmarksAndTheirIdsSurviveAReload()
    {
        var bookmarks = new BookmarkService();
        var kept = bookmarks.Add("Kept", "https://kept.example/")!;
        var removed = bookmarks.Add("Removed", "https://removed.example/")!;
        bookmarks.Remove(removed.Id);

        var reloaded = new BookmarkService();
        await reloaded.LoadAsync();
        var only = Assert.Single(reloaded.GetAll());
        Assert.Equal((kept.Id, "Kept", "https://kept.example/"), (only.Id, only.Name, only.Url));
        // A removed bookmark's id is never handed out again.
        Assert.True(reloaded.Add("New", "https://new.example/")!.Id > removed.Id);
    }
}
