using FendeTro.Models;

namespace FendeTro.Services;

/// <summary>
/// The browser's own data in garnono.db, the file the AI model catalog shares: the named
/// portals and the history of pages read. Saved sign-ins and cards stay in the vault; the vault
/// calls here hand on to it.
/// </summary>
public sealed class BrowserDatabase
{
    private const string CreateTablesSql =
        "CREATE TABLE IF NOT EXISTS portals (id TEXT PRIMARY KEY, title TEXT NOT NULL, color TEXT NOT NULL, kind TEXT NOT NULL);" +
        "CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, title TEXT NOT NULL, url TEXT NOT NULL, body TEXT NOT NULL, visited_at TEXT NOT NULL);";

    private static string DbPath => Path.Combine(AppDataHelper.LocalFolderPath, "garnono.db");

    /// <summary>The shared vault, set once it is open.</summary>
    public PasswordVaultService? Vault { get; set; }

    public void UpsertPortal(PortalItem portal) => Run(db => db.Execute(
        "INSERT INTO portals (id, title, color, kind) VALUES (?, ?, ?, ?) " +
        "ON CONFLICT(id) DO UPDATE SET title = excluded.title, color = excluded.color, kind = excluded.kind;",
        portal.Id, portal.Title, portal.ColorHex, portal.Kind == PortalKind.Trusted ? "trusted" : "private"));

    public void UpdatePortal(PortalItem portal) => Run(db => db.Execute(
        "UPDATE portals SET title = ?, color = ?, kind = ? WHERE id = ?;",
        portal.Title, portal.ColorHex, portal.Kind == PortalKind.Trusted ? "trusted" : "private", portal.Id));

    public void DeletePortal(string id) => Run(db => db.Execute("DELETE FROM portals WHERE id = ?;", id));

    /// <summary>Keeps a read page's title, address and words in the history.</summary>
    public Task AddDocumentAsync(string title, string url, string text) => Task.Run(() => Run(db => db.Execute(
        "INSERT INTO history (title, url, body, visited_at) VALUES (?, ?, ?, ?);",
        title ?? "", url ?? "", text ?? "", DateTimeOffset.UtcNow.ToString("O"))));

    /// <summary>Deletes the named portals and, when asked, the history.</summary>
    public void WipePermanent(bool deleteHistory) => Run(db =>
    {
        db.Execute("DELETE FROM portals;");
        if (deleteHistory) db.Execute("DELETE FROM history;");
    });

    public IReadOnlyList<CredentialEntry> LoadVaultEntries() => Vault?.GetAll() ?? new List<CredentialEntry>();

    /// <summary>A store that cannot be opened loses this one write or read; browsing goes on.</summary>
    private static void Run(Action<GeminiModelStore.Connection> work)
    {
        try
        {
            using var db = GeminiModelStore.Connection.Open(DbPath);
            foreach (var statement in CreateTablesSql.Split(';', StringSplitOptions.RemoveEmptyEntries))
                db.Execute(statement + ";");
            work(db);
        }
        catch { }
    }
}
