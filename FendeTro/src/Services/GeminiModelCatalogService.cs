using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using FendeTro.Models;

namespace FendeTro.Services
{
    // The live backup for the brain list. Once a day the newest list is fetched from
    // this service, so a retired brain is dropped and a new one added without any
    // browser update. If it cannot be reached, the saved copy is used.
    public static class GeminiModelCatalogService
    {
        // The live endpoint. Update it here if it moves.
        public const string EndpointUrl = "https://api.catalog.example/gem?token=YOUR_CATALOG_TOKEN";

        private static readonly TimeSpan FreshFor = TimeSpan.FromDays(1);

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public static GeminiCatalog Current { get; private set; } = new();

        // Fill the in-memory catalog. Current is set before this returns, so the
        // caller that awaits LoadAsync can route with it right away.
        public static async Task LoadAsync()
        {
            // 1) Use a recent copy. No internet needed, instant.
            var saved = await GeminiModelStore.LoadAsync();
            // A copy without UpdatedAt is never fresh, so it always triggers a fetch. Saved 23
            // hours ago it is used as is; saved 25 hours ago it is fetched again.
            if (saved != null && saved.UpdatedAt != null &&
                DateTimeOffset.UtcNow - saved.UpdatedAt.Value <= FreshFor)
            {
                Current = saved;
                return;
            }

            // 2) Stale or first run. Ask the live endpoint, and save what comes back.
            try
            {
                var live = await FetchAsync();
                // An unreadable or empty live list is neither used nor saved, so it can never
                // replace a good saved copy.
                if (live != null && live.Waterfalls.Count > 0)
                {
                    Current = live;
                    // Current is set first. SaveAsync catches its own failures, so the live list
                    // stays in use even if saving fails.
                    await GeminiModelStore.SaveAsync(live);
                    return;
                }
            }
            catch
            {
                // no connection or it is down. Use the copy we have.
            }

            // 3) Offline or unreachable. Use the saved copy even if it is old.
            if (saved != null)
            {
                Current = saved;
                return;
            }

            // 4) Nothing at all. Current stays empty until the next try.
            Current = new GeminiCatalog();
        }

        private static async Task<GeminiCatalog?> FetchAsync()
        {
            // A 20-second timeout surfaces as an exception, which sends LoadAsync on to the saved
            // copy.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var json = await http.GetStringAsync(EndpointUrl);
            return JsonSerializer.Deserialize<GeminiCatalog>(json, JsonOptions);
        }
    }
}
