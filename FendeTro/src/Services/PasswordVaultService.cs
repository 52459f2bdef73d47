using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;

namespace FendeTro.Services
{
    // Saved logins per site. Each password is individually encrypted (CryptoService).
    public sealed class PasswordVaultService
    {
        private const string FileName = "passwords.json";

        private readonly CryptoService _crypto;
        private readonly List<Models.CredentialEntry> _entries = new();
        /// <summary>
        /// Ids come from a counter that only grows, so a removed entry's id is never handed out
        /// again.
        /// </summary>
        private int _nextId = 1;
        /// <summary>Set when the saved file could not be read; it is kept aside before the next save.</summary>
        private bool _unreadable;
        /// <summary>One save at a time, so an older list never overwrites a newer one.</summary>
        private readonly SemaphoreSlim _saveLock = new(1, 1);

        private PasswordVaultService(CryptoService crypto) { _crypto = crypto; }

        /// <summary>
        /// This is the live list, not a copy, so callers see later Add, Update and Remove changes.
        /// </summary>
        public IReadOnlyList<Models.CredentialEntry> GetAll() => _entries;

        /// <summary>
        /// Returns null when CryptoService cannot be created, so a vault never exists without
        /// encryption. Saved entries are loaded before the service is returned.
        /// </summary>
        private static Task<PasswordVaultService?>? _shared;

        /// <summary>
        /// Every caller gets the same vault, so MainWindow, the vault page and the start page
        /// all see one list of entries.
        /// </summary>
        public static Task<PasswordVaultService?> CreateAsync() => _shared ??= CreateSharedAsync();

        private static async Task<PasswordVaultService?> CreateSharedAsync()
        {
            var crypto = await CryptoService.CreateAsync();
            if (crypto == null) return null;
            var service = new PasswordVaultService(crypto);
            await service.LoadAsync();
            return service;
        }

        // Returns false if required data is missing.
        public bool Add(string siteName, string siteUrl, string username, string password)
        {
            var user = CleanText(username);
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)) return false;

            // A URL that cannot be normalized is stored as an empty string.
            var normalizedUrl = BookmarkService.NormalizeUrl(siteUrl) ?? "";
            _entries.Add(new Models.CredentialEntry
            {
                Id = _nextId++,
                SiteName = FriendlySiteName(siteName, normalizedUrl),
                SiteUrl = normalizedUrl,
                Username = user,
                EncryptedPassword = _crypto.Encrypt(password),
            });
            // The save is not awaited, so Add returns before the file is written and any save
            // failure is swallowed.
            _ = SaveAsync();
            return true;
        }

        // A blank password leaves the stored one untouched (so editing a login
        // doesn't have to ask for the password again).
        public bool Update(int id, string siteName, string siteUrl, string username, string password)
        {
            var entry = _entries.FirstOrDefault(e => e.Id == id);
            if (entry == null) return false;
            var user = CleanText(username);
            if (string.IsNullOrEmpty(user)) return false;

            // Unlike Add, an unparseable URL keeps the entry's existing URL.
            var normalizedUrl = BookmarkService.NormalizeUrl(siteUrl) ?? entry.SiteUrl;
            entry.SiteName = FriendlySiteName(siteName, normalizedUrl);
            entry.SiteUrl = normalizedUrl;
            entry.Username = user;
            if (!string.IsNullOrEmpty(password))
                entry.EncryptedPassword = _crypto.Encrypt(password);

            _ = SaveAsync();
            return true;
        }

        public bool Remove(int id)
        {
            var entry = _entries.FirstOrDefault(e => e.Id == id);
            if (entry == null) return false;
            _entries.Remove(entry);
            _ = SaveAsync();
            return true;
        }

        public string GetPassword(Models.CredentialEntry entry) => _crypto.Decrypt(entry.EncryptedPassword);

        /// <summary>The entry's password in clear, or "" when it cannot be read.</summary>
        public string Revealed(Models.CredentialEntry entry) => GetPassword(entry) ?? "";

        /// <summary>
        /// Locked, the vault offers no sign-in for filling. It is opened by the Windows Hello
        /// check of the vault window and locked again by Panic.
        /// </summary>
        public bool IsUnlocked { get; private set; }

        public void Unlock() => IsUnlocked = true;

        public void Lock() => IsUnlocked = false;

        /// <summary>
        /// Adds an entry made elsewhere (the start page): its Password and CardDetails are
        /// encrypted for the file and the clear password is dropped from the entry.
        /// </summary>
        public void Save(Models.CredentialEntry entry)
        {
            entry.Id = _nextId++;
            entry.SiteUrl = BookmarkService.NormalizeUrl(entry.SiteUrl) ?? entry.SiteUrl.Trim();
            entry.SiteName = FriendlySiteName(entry.SiteName, entry.SiteUrl);
            entry.EncryptedPassword = _crypto.Encrypt(entry.Password);
            entry.Password = "";
            if (entry.CardDetails != null)
                entry.EncryptedCard = _crypto.Encrypt(JsonSerializer.Serialize(entry.CardDetails));
            _entries.Add(entry);
            _ = SaveAsync();
        }

        public bool Remove(string id) => int.TryParse(id, out var number) && Remove(number);

        /// <summary>
        /// The sign-ins saved for this page's site (the same host, a "www." form of it, or a
        /// host under it); none while the vault is locked.
        /// </summary>
        public List<Models.CredentialEntry> FindForUrl(Uri page)
        {
            if (!IsUnlocked) return new List<Models.CredentialEntry>();
            static string Bare(string host) => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
            var pageHost = Bare(page.Host);
            return _entries.Where(e => e.CardDetails == null &&
                    Uri.TryCreate(e.SiteUrl, UriKind.Absolute, out var saved) &&
                    (string.Equals(Bare(saved.Host), pageHost, StringComparison.OrdinalIgnoreCase) ||
                     pageHost.EndsWith("." + Bare(saved.Host), StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        // JavaScript that fills a login form: first visible username-ish field and
        // the first visible password field. Uses the native value setter so React/
        // Vue controlled inputs update correctly. Values are JSON-escaped first.
        public static string BuildFillScript(string username, string password)
        {
            // JSON serialization turns each value into a quoted, escaped JavaScript string
            // literal, so quotes or backslashes in a password cannot end the literal.
            var userLit = System.Text.Json.JsonSerializer.Serialize(username ?? "");
            var passLit = System.Text.Json.JsonSerializer.Serialize(password ?? "");
            return
                "(function(){" +
                "var inputs=document.querySelectorAll('input');" +
                "var user=null,pass=null;" +
                "for(var i=0;i<inputs.length;i++){var el=inputs[i];" +
                "if(el.offsetParent===null||el.disabled||el.readOnly){continue;}" +
                "var t=(el.type||'').toLowerCase();" +
                "if(t==='password'&&!pass){pass=el;}" +
                "else if(!user&&(t==='text'||t==='email'||t==='tel'||t==='')){user=el;}}" +
                "if(!pass){return 'no-password-box';}" +
                "var nativeSet = Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype, 'value').set;" +
                $"nativeSet.call(pass, {passLit});" +
                "pass.dispatchEvent(new Event('input',{bubbles:true}));pass.dispatchEvent(new Event('change',{bubbles:true}));" +
                $"if(user){{nativeSet.call(user, {userLit});" +
                "user.dispatchEvent(new Event('input',{bubbles:true}));user.dispatchEvent(new Event('change',{bubbles:true}));}" +
                "return 'filled';})();";
        }

        private async Task LoadAsync()
        {
            try
            {
                var folder = await StorageFolder.GetFolderFromPathAsync(AppDataHelper.LocalFolderPath);
                var file = await folder.GetFileAsync(FileName);
                var json = await FileIO.ReadTextAsync(file);
                // Entries are added only after the whole file deserializes, so a corrupt file
                // leaves the list empty rather than half-filled.
                var data = JsonSerializer.Deserialize<VaultData>(json);
                if (data?.Entries != null) _entries.AddRange(data.Entries);
                foreach (var entry in _entries.Where(e => e.EncryptedCard.Length > 0))
                    entry.CardDetails = JsonSerializer.Deserialize<Models.CardDetails>(_crypto.Decrypt(entry.EncryptedCard) ?? "null");
                // A file with no NextId gives 0, which keeps the starting value of 1.
                _nextId = Math.Max(_nextId, data?.NextId ?? 0);
            }
            catch (FileNotFoundException) { /* no saved logins yet */ }
            catch { _unreadable = true; /* unreadable / corrupt vault - start empty, the file is kept aside */ }
        }

        private async Task SaveAsync()
        {
            await _saveLock.WaitAsync();
            try
            {
                var folder = await StorageFolder.GetFolderFromPathAsync(AppDataHelper.LocalFolderPath);
                // The logins of a file that could not be read are kept under another name, not replaced.
                if (_unreadable && await folder.TryGetItemAsync(FileName) is StorageFile old)
                    await old.RenameAsync(FileName + ".unreadable", NameCollisionOption.GenerateUniqueName);
                _unreadable = false;

                // Each save rewrites the whole file from the in-memory list.
                var file = await folder.CreateFileAsync(FileName, CreationCollisionOption.ReplaceExisting);
                var data = new VaultData { Entries = _entries, NextId = _nextId };
                var json = JsonSerializer.Serialize(data);
                await FileIO.WriteTextAsync(file, json);
            }
            catch { /* best effort - in-memory list still usable */ }
            finally { _saveLock.Release(); }
        }

        private static string? CleanText(string? text)
        {
            // Null and whitespace-only text both become null.
            var t = (text ?? "").Trim();
            return t.Length == 0 ? null : t;
        }

        private static string FriendlySiteName(string? name, string url)
        {
            var clean = CleanText(name);
            if (!string.IsNullOrEmpty(clean)) return clean;
            if (Uri.TryCreate(url, UriKind.Absolute, out var u)) return u.Host;
            return url;
        }

        private sealed class VaultData
        {
            public int NextId { get; set; }
            public List<Models.CredentialEntry> Entries { get; set; } = new();
        }
    }
}
