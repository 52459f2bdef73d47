using System.Text.Json;
using FendeTro.Models;
using Windows.Security.Credentials;
using Windows.Security.Credentials.UI;

namespace FendeTro.Services
{
    /// <summary>
    /// Saved cards for check out. Each card's details are scrambled with the
    /// same hidden key as the passwords (AES-GCM), and are only made readable
    /// after a Windows Hello face or fingerprint check.
    /// </summary>
    public sealed class CardVaultService
    {
        /// <summary>
        /// Card entries are grouped in the shared PasswordVault under this resource name.
        /// UnlockAsync and RemoveCard only look at entries with it, so changing it would hide cards
        /// saved under the old name.
        /// </summary>
        private const string Resource = "FendeTro.Card";
        private readonly CryptoService _crypto;
        private readonly PasswordVault _vault = new();
        /// <summary>
        /// Holds the decrypted cards in memory. It stays empty until UnlockAsync or AddCardAsync
        /// fills it.
        /// </summary>
        private readonly List<CardDetails> _unlocked = new();

        private CardVaultService(CryptoService crypto) => _crypto = crypto;

        private static Task<CardVaultService?>? _shared;

        /// <summary>One card safe for the whole browser, so a safe opened in one place is open everywhere.</summary>
        public static Task<CardVaultService?> CreateAsync() => _shared ??= CreateSharedAsync();

        private static async Task<CardVaultService?> CreateSharedAsync()
        {
            var crypto = await CryptoService.CreateAsync();
            // When the key cannot be created or unwrapped, no service is built and the caller gets
            // null.
            return crypto is null ? null : new CardVaultService(crypto);
        }

        /// <summary>Cards that can be filled right now (empty until unlocked).</summary>
        public IReadOnlyList<CardDetails> UnlockedCards => _unlocked;

        public IReadOnlyList<CardDetails> List() => UnlockedCards;

        /// <summary>An unlocked card already carries all its details.</summary>
        public CardDetails GetFull(CardDetails card) => card;

        /// <summary>
        /// Asks Windows Hello for face or fingerprint, then loads the saved
        /// cards.
        /// </summary>
        public async Task<CardUnlockResult> UnlockAsync()
        {
            var (ok, message) = await CheckHelloAsync("Unlock your saved cards. We need to be sure it is really you.");
            if (!ok)
                return new CardUnlockResult { Success = false, Message = message };

            // The list is cleared only after Hello passes, so a failed check leaves the cards that
            // were already unlocked. Clearing before the reload keeps repeated unlocks from adding
            // the same card twice.
            _unlocked.Clear();
            try
            {
                foreach (var entry in _vault.RetrieveAll().Where(c => c.Resource == Resource).ToList())
                {
                    entry.RetrievePassword(); // loads the stored text into entry.Password
                    // An entry that cannot be decrypted or parsed comes back as null and is
                    // skipped, so the other cards still load.
                    var details = ReadCard(entry);
                    if (details is not null)
                        _unlocked.Add(details);
                }
            }
            catch
            {
                // An empty list is a perfectly good result.
            }
            // A copy is returned, so later adds and removes do not change the caller's list.
            return new CardUnlockResult { Success = true, Cards = new List<CardDetails>(_unlocked) };
        }

        /// <summary>
        /// Saves a card, after Windows Hello confirms it is really you.
        /// Returns the (human) error message, or empty string on success.
        /// </summary>
        public async Task<(bool Ok, string Error, CardDetails? Card)> AddCardAsync(
            string name, string number, int month, int year)
        {
            // Only the digits are kept — spaces the person typed in are dropped on our side.
            var digits = CleanNumber(number);
            // The number needs 12 to 19 digits and must also pass the Luhn check.
            if (digits.Length is < 12 or > 19 || !PassesCardCheck(digits))
                return (false, "That card number does not look right. Please check it and try again.", null);
            if (month is < 1 or > 12)
                return (false, "The month should be a number from 1 to 12.", null);
            // Expects a four-digit year, from this year up to twenty years ahead. A two-digit year
            // such as 27 is refused.
            var thisYear = DateTime.Now.Year;
            if (year < thisYear || year > thisYear + 20)
                return (false, "Please check the year the card stops working.", null);

            // Hello is asked only after the input checks pass, so nobody is prompted for a card
            // that would be refused anyway.
            var (ok, message) = await CheckHelloAsync("Save this card. We need to be sure it is really you.");
            if (!ok)
                return (false, message, null);

            // The Id is "card-" plus 32 hex digits. It becomes the vault user name, which is what
            // RemoveCard looks up.
            var card = new CardDetails
            {
                Id = "card-" + Guid.NewGuid().ToString("N"),
                Name = string.IsNullOrWhiteSpace(name) ? "My card" : name.Trim(),
                Number = digits,
                ExpiryMonth = month,
                ExpiryYear = year,
            };
            try
            {
                // The whole record is encrypted, including name and expiry. Only the Id is stored
                // readable, as the user name.
                var json = JsonSerializer.Serialize(new CardStored
                {
                    Name = card.Name,
                    Number = card.Number,
                    Month = month,
                    Year = year,
                });
                _vault.Add(new PasswordCredential(Resource, card.Id, _crypto.Encrypt(json)));
                // The card is added to memory only after the vault accepted it.
                _unlocked.Add(card);
                return (true, "", card);
            }
            catch
            {
                return (false, "Windows could not save this card. Please try again in a moment.", null);
            }
        }

        public bool RemoveCard(string id)
        {
            try
            {
                var entry = _vault.RetrieveAll()
                    .FirstOrDefault(c => c.Resource == Resource && c.UserName == id);
                if (entry is not null) _vault.Remove(entry);
            }
            catch { return false; /* the card stays, in the vault and in memory */ }
            // The card is dropped from memory also when no vault entry was found.
            _unlocked.RemoveAll(c => c.Id == id);
            return true;
        }

        /// <summary>
        /// A small bit of code that types the card into the check out form the
        /// person is already looking at. It finds the boxes by what they are
        /// named (for example "cc-number"), sets the value and tells the page,
        /// then sends back either "filled" or "no-card-box" so the caller can
        /// tell the person if there was nothing to fill.
        /// </summary>
        public static string BuildCardFillScript(CardDetails card)
        {
            // Serializing to JSON makes each value a quoted, escaped script string, so quotes or
            // backslashes in a name stay inside the literal.
            string Arg(string text) => JsonSerializer.Serialize(text);
            var num = Arg(card.Number);
            var name = Arg(card.Name);
            // The month gets two digits, so 3 becomes "03". Year % 100 keeps the last two digits
            // for "MM/YY" boxes and year lists.
            var exp = Arg(card.ExpiryMonth.ToString("00"));
            var yr = Arg((card.ExpiryYear % 100).ToString("00"));

            // The script skips hidden, disabled and read-only fields. Because of the else-if
            // chain, the first match wins for each kind of field and one field fills at most one
            // kind. Values are set through the input prototype setter and then input and change
            // events are fired, so page scripts that wrap the value property still see the change.
            // Year lists are matched against both "YY" and "20YY".
            return
                "(function(){" +
                "var fields=document.querySelectorAll('input,select');" +
                "var number=null,name=null,exp=null,monthSel=null,yearSel=null;" +
                "for(var i=0;i<fields.length;i++){var el=fields[i];" +
                "if(el.offsetParent===null||el.disabled||el.readOnly){continue;}" +
                "var ac=((el.autocomplete||'')+' '+(el.name||'')+' '+(el.id||'')+' '+(el.placeholder||'')).toLowerCase();" +
                "if(!number&&(ac.indexOf('cc-number')>-1||((ac.indexOf('card')>-1||ac.indexOf('ccnum')>-1)&&ac.indexOf('num')>-1))){number=el;}" +
                "else if(!name&&(ac.indexOf('cc-name')>-1||ac.indexOf('cardholder')>-1||ac.indexOf('holder')>-1)){name=el;}" +
                "else if(!exp&&(ac.indexOf('cc-exp')>-1||ac.indexOf('expiry')>-1||ac.indexOf('exp-date')>-1||ac.indexOf('expdate')>-1)){exp=el;}" +
                "else if(!monthSel&&el.tagName==='SELECT'&&ac.indexOf('month')>-1){monthSel=el;}" +
                "else if(!yearSel&&el.tagName==='SELECT'&&ac.indexOf('year')>-1){yearSel=el;}" +
                "}" +
                "function setVal(el,v){" +
                "var nativeSet=Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype,'value')?.set;" +
                "if(nativeSet&&el.tagName==='INPUT'){nativeSet.call(el,v);}else{el.value=v;}" +
                "el.dispatchEvent(new Event('input',{bubbles:true}));" +
                "el.dispatchEvent(new Event('change',{bubbles:true}));}" +
                "var filled=0;" +
                "if(number){setVal(number," + num + ");filled++;}" +
                "if(name){setVal(name," + name + ");filled++;}" +
                "if(exp){setVal(exp," + exp + "+'/'+" + yr + ");filled++;}" +
                "if(monthSel){var m=" + exp + ";" +
                "for(var j=0;j<monthSel.options.length;j++){if(monthSel.options[j].value===m||monthSel.options[j].text===m){monthSel.selectedIndex=j;filled++;break;}}}" +
                "if(yearSel){var y=" + yr + ",yf='20'+y;" +
                "for(var j=0;j<yearSel.options.length;j++){var o=yearSel.options[j];" +
                "if(o.value===y||o.value===yf||o.text===y||o.text===yf){yearSel.selectedIndex=j;filled++;break;}}}" +
                "return filled>0?'filled':'no-card-box';})();";
        }

        /// <summary>True when Windows Hello passes. Otherwise a friendly reason.</summary>
        internal static async Task<(bool Ok, string Message)> CheckHelloAsync(string askText)
        {
            try
            {
                // Checking availability first lets a machine without Hello get setup guidance
                // instead of a failed check.
                var availability = await UserConsentVerifier.CheckAvailabilityAsync();
                if (availability != UserConsentVerifierAvailability.Available)
                    return (false,
                        "Windows Hello is not set up on this computer yet. You can set it up in Windows Settings, under Accounts, then Sign-in options.");

                var outcome = await UserConsentVerifier.RequestVerificationAsync(askText);
                // Any result other than Verified counts as not confirmed, including a cancelled
                // prompt.
                return outcome == UserConsentVerificationResult.Verified
                    ? (true, "")
                    : (false, "The unlock was not finished. Please try again when you are ready.");
            }
            catch
            {
                return (false, "Windows Hello could not be reached. Please try again in a moment.");
            }
        }

        private CardDetails? ReadCard(PasswordCredential item)
        {
            try
            {
                var json = _crypto.Decrypt(item.Password);
                // Null here means the record was written with another key or was altered.
                if (string.IsNullOrEmpty(json)) return null;
                var card = JsonSerializer.Deserialize<CardStored>(json);
                if (card is null) return null;
                return new CardDetails
                {
                    Id = item.UserName,
                    Name = card.Name,
                    Number = card.Number,
                    ExpiryMonth = card.Month,
                    ExpiryYear = card.Year,
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps ASCII digits only. Null becomes empty, which then fails the length check.
        /// </summary>
        private static string CleanNumber(string raw)
            => new string((raw ?? "").Where(char.IsAsciiDigit).ToArray());

        /// <summary>The Luhn check every real card number passes.</summary>
        internal static bool PassesCardCheck(string digits)
        {
            var sum = 0;
            var doubleIt = false;
            // Luhn: every second digit from the right is doubled, and 9 is taken off when the
            // result is over 9 (8 → 16 → 7). For 79927398713 the sum is 70, which passes.
            for (var i = digits.Length - 1; i >= 0; i--)
            {
                var value = digits[i] - '0';
                if (doubleIt)
                {
                    value *= 2;
                    if (value > 9) value -= 9;
                }
                sum += value;
                doubleIt = !doubleIt;
            }
            return sum % 10 == 0;
        }

        /// <summary>The details a card is kept under. Scrambled before it is stored.</summary>
        private sealed class CardStored
        {
            /// <summary>
            /// These property names are the JSON keys of stored records. Renaming one makes
            /// existing records load that field as its default.
            /// </summary>
            public string Name { get; set; } = "";
            public string Number { get; set; } = "";
            public int Month { get; set; }
            public int Year { get; set; }
        }
    }
}
