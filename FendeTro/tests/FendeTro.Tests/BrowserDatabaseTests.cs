using FendeTro.Models;
using FendeTro.Services;

namespace FendeTro.Tests;

[Collection("LocalFolder")]
public class BrowserDatabaseTests
{
    private static List<string> Rows(string sql)
    {
        var rows = new List<string>();
        using var db = GeminiModelStore.Connection.Open(Path.Combine(AppDataHelper.LocalFolderPath, "garnono.db"));
        db.Query(sql, row => rows.Add(row.GetString(0) ?? ""));
        return rows;
    }

    [Fact]
    public async Task PanicWipesNamedPortalsAndThePageHistory()
    {
        var store = new BrowserDatabase();
        var portal = new PortalItem { Id = "p1", Title = "Bank", ColorHex = "#112233", Kind = PortalKind.Safe };
        store.UpsertPortal(portal);
        portal.ColorHex = "#445566";
        store.UpdatePortal(portal);
        store.UpsertPortal(new PortalItem { Id = "p2", Title = "Games", Kind = PortalKind.Volatile });
        store.DeletePortal("p2");
        await store.AddDocumentAsync("News", "https://news.example/", "It's a \"quoted\" story; DROP TABLE history;");

        Assert.Equal(new[] { "p1|Bank|#445566|trusted" }, Rows("SELECT id || '|' || title || '|' || color || '|' || kind FROM portals;"));
        Assert.Equal(new[] { "It's a \"quoted\" story; DROP TABLE history;" }, Rows("SELECT body FROM history;"));

        store.WipePermanent(deleteHistory: true);

        Assert.Empty(Rows("SELECT id FROM portals;"));
        Assert.Empty(Rows("SELECT url FROM history;"));
    }
}
