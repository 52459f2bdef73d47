using System.Text.Json;
using FendeTro.Models;

namespace FendeTro.Services;

/// <summary>
/// The Safe Harbor bookmarks, kept as JSON in the app's local folder. Each bookmark gets an id
/// that is never handed out again, and one address is kept only once.
/// </summary>
public sealed class BookmarkService
{
    private const string FileName = "bookmarks.json";

    private readonly List<Bookmark> _bookmarks = new();
    private int _nextId = 1;

    private static string FilePath => Path.Combine(AppDataHelper.LocalFolderPath, FileName);

    public IReadOnlyList<Bookmark> GetAll() => _bookmarks;

    /// <summary>A missing or unreadable file leaves the list empty.</summary>
    public async Task LoadAsync()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var data = JsonSerializer.Deserialize<BookmarkData>(await File.ReadAllTextAsync(FilePath));
            if (data?.Bookmarks == null) return;
            _bookmarks.Clear();
            _bookmarks.AddRange(data.Bookmarks);
            _nextId = Math.Max(data.NextId, _bookmarks.Select(b => b.Id + 1).DefaultIfEmpty(1).Max());
        }
        catch { }
    }

    /// <summary>
    /// Returns null for an address that is not a web address. An address already saved returns
    /// the saved bookmark. A blank name becomes the site's host.
    /// </summary>
    public Bookmark? Add(string? name, string? url)
    {
        var normalized = NormalizeUrl(url);
        if (normalized == null) return null;
        var existing = _bookmarks.FirstOrDefault(b => b.Url == normalized);
        if (existing != null) return existing;

        var bookmark = new Bookmark { Id = _nextId++, Name = NameOrHost(name, normalized), Url = normalized };
        _bookmarks.Add(bookmark);
        Save();
        return bookmark;
    }

    /// <summary>False for an unknown id, a bad address, or an address another bookmark has.</summary>
    public bool Update(int id, string? name, string? url)
    {
        var bookmark = _bookmarks.FirstOrDefault(b => b.Id == id);
        var normalized = NormalizeUrl(url);
        if (bookmark == null || normalized == null || _bookmarks.Any(b => b.Id != id && b.Url == normalized)) return false;
        bookmark.Url = normalized;
        bookmark.Name = NameOrHost(name, normalized);
        Save();
        return true;
    }

    public bool Remove(int id) => RemoveWhere(b => b.Id == id) > 0;

    public bool Remove(string url)
    {
        var normalized = NormalizeUrl(url);
        return normalized != null && RemoveWhere(b => b.Url == normalized) > 0;
    }

    public int RemoveWhere(Func<Bookmark, bool> match)
    {
        var removed = _bookmarks.RemoveAll(b => match(b));
        if (removed > 0) Save();
        return removed;
    }

    /// <summary>Forgets every bookmark and deletes the saved file.</summary>
    public void WipePermanent()
    {
        _bookmarks.Clear();
        _nextId = 1;
        try { File.Delete(FilePath); } catch { }
    }

    /// <summary>
    /// An http or https address in one form: a bare host gets https://, the scheme and host are
    /// lowercased and the fragment is dropped. Anything else, a name:password@ part included,
    /// gives null.
    /// </summary>
    public static string? NormalizeUrl(string? url)
    {
        var text = (url ?? "").Trim();
        if (text.Length == 0 || text.Any(char.IsWhiteSpace)) return null;
        if (!text.Contains("://")) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
            !uri.Host.Contains('.') || uri.UserInfo.Length > 0)
        {
            return null;
        }
        return new UriBuilder(uri) { Fragment = "" }.Uri.AbsoluteUri;
    }

    private static string NameOrHost(string? name, string url)
        => string.IsNullOrWhiteSpace(name) ? new Uri(url).Host : name.Trim();

    private void Save()
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new BookmarkData { NextId = _nextId, Bookmarks = _bookmarks }));
        }
        catch { }
    }

    private sealed class BookmarkData
    {
        public int NextId { get; set; }
        public List<Bookmark> Bookmarks { get; set; } = new();
    }
}
