/*
 * Keeps the chosen web search engine and any engines a person added, turns a query into a search
 * address, and stores the choice as JSON in the app's local folder. LoadAsync re-adds saved custom
 * engines and then selects the saved engine if it still resolves. SetEngine, AddCustom and Remove
 * change state and start a save without waiting for it. Every lookup goes through Find over All,
 * with built-ins first and ids compared ignoring case. SearchEngine.TryFromAddress checks a typed
 * address and builds an EngineInfo that AddCustom can take.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;

namespace FendeTro.Services;

public sealed class SearchEngineService
{
    public sealed record EngineInfo(string Id, string Name, string SearchTemplate);

    public static readonly IReadOnlyList<EngineInfo> Engines = new List<EngineInfo>
    {
        new("duckduckgo", "DuckDuckGo", "https://duckduckgo.com/?q={0}"),
        new("startpage",  "Startpage",  "https://www.startpage.com/sp/search?query={0}"),
        new("brave",      "Brave Search", "https://search.brave.com/search?q={0}"),
        new("ecosia",     "Ecosia",     "https://www.ecosia.org/search?q={0}"),
        new("bing",       "Bing",       "https://www.bing.com/search?q={0}"),
        new("google",     "Google",     "https://www.google.com/search?q={0}"),
    };

    private readonly List<EngineInfo> _custom = new();

    /// <summary>The built-in engines, then the ones the person added.</summary>
    public IReadOnlyList<EngineInfo> All => Engines.Concat(_custom).ToList();

    private const string FileName = "search-engine.json";
    private const string DefaultId = "duckduckgo";

    public string CurrentId { get; private set; } = DefaultId;
    /// <summary>
    /// When CurrentId matches no engine, the first built-in entry is used instead.
    /// </summary>
    public EngineInfo Current => Find(CurrentId) ?? Engines[0];

    public string BuildSearchUrl(string query)
    {
        return string.Format(CultureInfo.InvariantCulture,
            Current.SearchTemplate, Uri.EscapeDataString(query.Trim()));
    }

    public async Task LoadAsync()
    {
        // A missing file or unreadable JSON ends up in the empty catch and leaves the defaults in
        // place.
        try
        {
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(AppDataHelper.LocalFolderPath);
            StorageFile file = await folder.GetFileAsync(FileName);
            string json = await FileIO.ReadTextAsync(file);
            SavedChoice? saved = JsonSerializer.Deserialize<SavedChoice>(json);
            // With save: false, loading does not write the file it is reading, and duplicate
            // entries in the file are dropped by AddCustom's check.
            foreach (var custom in saved?.Custom ?? new()) AddCustom(custom, save: false);
            EngineInfo? engine = Find(saved?.Engine);
            if (engine != null) CurrentId = engine.Id;
        }
        catch { }
    }

    public bool SetEngine(string id)
    {
        EngineInfo? engine = Find(id);
        if (engine == null) return false;
        CurrentId = engine.Id;
        // The save runs unawaited, so true is returned before the file is written.
        _ = SaveAsync();
        return true;
    }

    /// <summary>False when an engine with the same id or address is already there.</summary>
    public bool AddCustom(EngineInfo engine) => AddCustom(engine, save: true);

    private bool AddCustom(EngineInfo engine, bool save)
    {
        // The check covers built-ins as well as added engines, on either id or template ignoring
        // case, so an added engine cannot take a built-in's id or address.
        if (All.Any(e => string.Equals(e.Id, engine.Id, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(e.SearchTemplate, engine.SearchTemplate, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        _custom.Add(engine);
        if (save) _ = SaveAsync();
        return true;
    }

    /// <summary>
    /// Removes an added engine; the built-in ones stay. Removing the chosen engine goes back to
    /// the default.
    /// </summary>
    public bool Remove(string id)
    {
        if (_custom.RemoveAll(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)) == 0) return false;
        // Only added engines are removed, so if the chosen one is gone, Find returns null and the
        // choice resets.
        if (Find(CurrentId) == null) CurrentId = DefaultId;
        _ = SaveAsync();
        return true;
    }

    /// <summary>Back to the default engine with no added ones, and the saved choice deleted.</summary>
    public async Task WipePermanentAsync()
    {
        // Memory is reset before the file work, so a failed delete still leaves the default in
        // use.
        _custom.Clear();
        CurrentId = DefaultId;
        try
        {
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(AppDataHelper.LocalFolderPath);
            var item = await folder.TryGetItemAsync(FileName);
            if (item != null) await item.DeleteAsync();
        }
        catch { }
    }

    private EngineInfo? Find(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        return All.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private async Task SaveAsync()
    {
        try
        {
            // This is the same shape that LoadAsync reads back.
            var data = new SavedChoice { Engine = CurrentId, Custom = _custom };
            string json = JsonSerializer.Serialize(data);
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(AppDataHelper.LocalFolderPath);
            StorageFile file = await folder.CreateFileAsync(FileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, json);
        }
        catch { }
    }

    /// <summary>
    /// Engine starts empty, which Find treats as no choice.
    /// </summary>
    private sealed class SavedChoice { public string Engine { get; set; } = ""; public List<EngineInfo> Custom { get; set; } = new(); }
}

/// <summary>Makes a search engine from the address a person gives for it.</summary>
public static class SearchEngine
{
    /// <summary>
    /// An https or http address with {0} or %s where the search words go, for example
    /// "https://search.example/?q=%s". Its host names the engine. Anything else gives null.
    /// </summary>
    public static SearchEngineService.EngineInfo? TryFromAddress(string value)
    {
        var template = (value ?? "").Trim().Replace("%s", "{0}");
        // A placeholder must exist, the address must parse as absolute http or https once the
        // placeholder is replaced by "x", and no other braces may remain for string.Format.
        if (!template.Contains("{0}") ||
            !Uri.TryCreate(template.Replace("{0}", "x"), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
            template.Replace("{0}", "").IndexOfAny(new[] { '{', '}' }) >= 0)
        {
            return null;
        }
        // The id is the host in lower case, so a second address on the same host is refused by
        // AddCustom.
        return new SearchEngineService.EngineInfo(uri.Host.ToLowerInvariant(), uri.Host, template);
    }
}
