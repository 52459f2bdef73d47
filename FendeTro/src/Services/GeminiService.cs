using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FendeTro.Services
{
    // The reply. Model is the name of the brain that actually cleared this round.
    public sealed class GeminiReply
    {
        public string Text { get; set; } = "";
        public string Model { get; set; } = "";
    }

    /// <summary>
    /// Its message is shown to the user as is, so it is written for the user.
    /// </summary>
    public sealed class GeminiException : Exception
    {
        public GeminiException(string message) : base(message) { }
    }

    public sealed class GeminiService
    {
        // A single, long-lived client. Reusing it avoids leaking one per request.
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(120)
        };

        private const string EndpointTemplate =
            "https://generativelanguage.googleapis.com/v1beta/models/{0}:streamGenerateContent?alt=sse&key={1}";

        // Hands the question to the brains in order: fastest first, the rest as backup.
        // Moves to the next brain only when one is busy, unavailable, or slow.
        public async Task<GeminiReply> AskAsync(string apiKey, IReadOnlyList<string> models,
            string systemPrompt, string userMessage,
            IProgress<string>? progress, CancellationToken cancel)
        {
            // Rejected before any request is made.
            if (models == null || models.Count == 0)
                throw new GeminiException("No brains are available right now. Please try again later.");

            string? lastFallbackReason = null;
            foreach (var model in models)
            {
                try
                {
                    // Only FallbackException moves on. Cancellation, GeminiException and stream
                    // read errors end the whole ask. Fallback is raised only before any text is
                    // reported, so progress never mixes two brains' text.
                    return await AskOneAsync(apiKey, model, systemPrompt, userMessage, progress, cancel);
                }
                catch (FallbackException fallback)
                {
                    // Busy, retired, part of an outage, or it timed out. Try the next one.
                    lastFallbackReason = fallback.Message;
                }
            }

            // The user sees the reason from the last brain tried.
            throw new GeminiException(lastFallbackReason
                ?? "Every brain is busy right now. Please try again in a moment.");
        }

        // One brain, one question. Throws FallbackException for a reason that means
        // "try the next brain", or GeminiException for something no brain can fix.
        private async Task<GeminiReply> AskOneAsync(string apiKey, string model,
            string systemPrompt, string userMessage,
            IProgress<string>? progress, CancellationToken cancel)
        {

            // The key goes in the URL.
            var endpoint = string.Format(EndpointTemplate, Uri.EscapeDataString(model), Uri.EscapeDataString(apiKey));

            // The key travels in the query string, and both parts are escaped. One user turn and
            // no history, so every ask stands alone.
            var body = new
            {
                systemInstruction = new
                {
                    parts = new[] { new { text = systemPrompt } }
                },
                contents = new[]
                {
                    new
                    {
                        role = "user",
                        parts = new[] { new { text = userMessage } }
                    }
                },
                // The right tone for a patient, simple chat helper.
                generationConfig = new
                {
                    temperature = 0.4
                }
            };

            var json = JsonSerializer.Serialize(body);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            HttpResponseMessage response;
            try
            {
                // With ResponseHeadersRead, the 120-second client timeout covers only the wait for
                // headers, so reading the streamed body is bounded only by cancel. A timeout shows
                // up as a cancellation with cancel unset. A real user cancel passes through
                // untouched.
                response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                // Timed out, and nobody cancelled. Usually nothing to do with the key. Try the next brain.
                throw new FallbackException("The service was slow to answer. Trying the next brain.");
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    var errorText = await response.Content.ReadAsStringAsync(cancel);
                    throw ClassifyError(response.StatusCode, errorText);
                }

                // Read the stream chunk by chunk and pass text to the UI as it comes.
                using var stream = await response.Content.ReadAsStreamAsync(cancel);
                using var reader = new StreamReader(stream);
                var answer = new StringBuilder();

                string? line;
                while ((line = await reader.ReadLineAsync(cancel)) != null)
                {
                    // In the event stream, blank lines separate events and lines starting with ':'
                    // are comments.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith(':'))
                        continue;

                    // lines look like: data: {...json...}
                    var data = line.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                        ? line.Substring(5).Trim()
                        : line.Trim();

                    // "data:" is matched without regard to case, and a line without it is read as
                    // bare JSON.
                    if (data.Length == 0 || data == "[DONE]")
                        continue;

                    // Each line is parsed on its own. For data
                    // {"candidates":[{"content":{"parts":[{"text":"Hi"}]}}]}, the piece is "Hi".
                    var piece = ExtractText(data);
                    if (piece.Length > 0)
                    {
                        answer.Append(piece);
                        progress?.Report(piece);
                    }
                }

                // A stream that carried no text still counts as a reply, with empty Text.
                return new GeminiReply { Text = answer.ToString(), Model = model };
            }
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so the caller throws. 404, 429 and
        /// 500/502/503/504 move on to the next brain. Every other status ends the ask.
        /// </summary>
        internal static Exception ClassifyError(System.Net.HttpStatusCode status, string errorText)
        {
            // Try to read the human message Google sent, but fall back gracefully.
            // Rather than copy Google's own wording, which is meant for a developer
            // and names this brain or its key in detail, use gentle language here.
            string googleMessage = "";
            try
            {
                using var doc = JsonDocument.Parse(errorText);
                if (doc.RootElement.TryGetProperty("error", out var errorObj) &&
                    errorObj.TryGetProperty("message", out var msg))
                {
                    googleMessage = msg.GetString() ?? "";
                }
            }
            catch { /* fall through to generic handling */ }

            switch (status)
            {
                // The brain no longer exists, or its name changed. Try the next one.
                case System.Net.HttpStatusCode.NotFound:
                    return new FallbackException("That brain is not available right now. Trying the next one.");

                // That brain is busy with other users right now. Try the next one.
                case System.Net.HttpStatusCode.TooManyRequests:
                    return new FallbackException("That brain is busy right now. Trying the next one.");

                // Google had a problem on their end. Try the next one.
                case System.Net.HttpStatusCode.InternalServerError:
                case System.Net.HttpStatusCode.BadGateway:
                case System.Net.HttpStatusCode.ServiceUnavailable:
                case System.Net.HttpStatusCode.GatewayTimeout:
                    return new FallbackException("The service is having a rest. Trying the next brain.");

                // Bad request. Rarely an issue with the key itself, so check the
                // message before blaming it.
                case System.Net.HttpStatusCode.BadRequest:
                    // The word "key" anywhere in the service's message selects the key wording. A
                    // body that is not JSON leaves the message empty, so the general wording is
                    // used.
                    if (googleMessage.Contains("key", StringComparison.OrdinalIgnoreCase))
                        return new GeminiException("Your key does not look right. Please check it and save it again.");
                    return new GeminiException("The request was not understood. Try shorter text, then ask again.");

                case System.Net.HttpStatusCode.Unauthorized:
                case System.Net.HttpStatusCode.Forbidden:
                    return new GeminiException("Your key was not accepted. Please check it and save it again.");
                default:
                    return new GeminiException("The helper could not answer right now. Please try again in a moment.");
            }
        }

        internal static string ExtractText(string data)
        {
            try
            {
                using var doc = JsonDocument.Parse(data);
                if (!doc.RootElement.TryGetProperty("candidates", out var candidates) ||
                    candidates.GetArrayLength() == 0)
                    return "";

                var first = candidates[0];
                if (!first.TryGetProperty("content", out var content) ||
                    !content.TryGetProperty("parts", out var parts))
                    return "";

                var sb = new StringBuilder();
                // If parts is not an array, EnumerateArray throws, and the chunk reads as empty.
                foreach (var part in parts.EnumerateArray())
                {
                    if (part.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                        sb.Append(t.GetString());
                }
                return sb.ToString();
            }
            catch
            {
                // A malformed chunk is dropped, and the rest of the stream still goes on.
                return "";
            }
        }

        // A bad answer to try the next brain. Never shown to the user on its own.
        private sealed class FallbackException : Exception
        {
            public FallbackException(string message) : base(message) { }
        }
    }
}
