/*
 * Reads text aloud through one shared instance, using Gemini speech for AI presets when a key is
 * stored and the Windows speech synthesizer otherwise. For Gemini, the text is cut into chunks of
 * about 600 characters. Each model in the catalog's "live" list is tried in turn, over a Live
 * WebSocket or the REST API. The returned PCM is wrapped in a WAV header, written to one file and
 * played while the next chunk is fetched. If no model yields audio and the reading was not
 * stopped, the local synthesizer speaks the whole text with preset-specific SSML prosody.
 * `_player` and `_cancelTokenSource` are shared state, and SpeakAsync calls Stop first so that
 * only one reading runs at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace FendeTro.Services;

/// <summary>
/// Read-aloud service. AI presets stream speech audio from the Gemini API (Live first, REST otherwise);
/// local presets and the fallback use the Windows speech synthesizer.
/// </summary>
public sealed class SpeechService
{
    /// <summary>
    /// The constructor is private, so this instance, exposed through Current, is the only one.
    /// </summary>
    private static readonly SpeechService _instance = new();

    public static SpeechService Current => _instance;

    // Preset to use next time.
    public static VoicePreset CurrentPreset { get; set; } = VoicePreset.GeminiCharon;

    /// <summary>
    /// Raised with true each time a Gemini chunk or a local stream starts playing. Raised with
    /// false on Stop, when a Gemini reading completes, and when local playback ends.
    /// </summary>
    public event Action<bool> SpeakingChanged;

    /// <summary>
    /// The one MediaPlayer in use. The Gemini path replaces it for every chunk, and Stop disposes
    /// it.
    /// </summary>
    private MediaPlayer _player;
    /// <summary>
    /// Non-null only while a Gemini reading may still be fetching or playing. Stop clears it, as do
    /// the fallback to local speech and the normal end of a Gemini reading.
    /// </summary>
    private System.Threading.CancellationTokenSource _cancelTokenSource;

    private SpeechService() { }

    /// <summary>
    /// Also true before any audio plays, while the first Gemini chunk is still being fetched,
    /// because the token source exists then.
    /// </summary>
    public bool IsSpeaking =>
        _player?.PlaybackSession?.PlaybackState == Windows.Media.Playback.MediaPlaybackState.Playing ||
        (_cancelTokenSource != null && !_cancelTokenSource.IsCancellationRequested);

    /// <summary>
    /// Reads text aloud with the chosen preset. AI presets use Gemini when a key is stored and fall back to the OS voice.
    /// </summary>
    public async Task<bool> SpeakAsync(string text, VoicePreset preset)
    {
        // Cancelling first makes any earlier SpeakAsync still awaiting Gemini see its own token as
        // cancelled, so it stops instead of reading on.
        Stop();
        _cancelTokenSource = new System.Threading.CancellationTokenSource();
        var token = _cancelTokenSource.Token;

        // This check comes after Stop, so an empty or whitespace-only request still silences
        // current speech and then returns false, with nothing left speaking.
        if (string.IsNullOrWhiteSpace(text)) { _cancelTokenSource = null; return false; }

        // AI voices: Gemini with the stored key
        if (IsGeminiVoice(preset))
        {
            // The key is read on every call. A missing or whitespace key skips Gemini and goes
            // straight to local speech.
            string apiKey = await GeminiKeyStore.GetKeyAsync();
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                // False means no model produced audio for any chunk, including when the reading
                // was cancelled before the first chunk arrived. The cancellation check below then
                // tells those cases apart.
                if (await SpeakGeminiChunkedAsync(text, preset, apiKey, token)) return true;
            }
        }
        // A reading stopped while Gemini audio was fetched or played is not read again locally.
        if (token.IsCancellationRequested) return true;

        // Local OS WinRT Speech (also the fallback when Gemini fails); from here its player tells
        // whether it is speaking.
        _cancelTokenSource = null;
        // Reached when the preset is local, no key is stored, or every Gemini model failed.
        return await SpeakLocalAsync(text, preset);
    }

    /// <summary>
    /// Safe to call while idle. It still raises SpeakingChanged(false) every time.
    /// </summary>
    public void Stop()
    {
        _cancelTokenSource?.Cancel();
        _cancelTokenSource = null;

        if (_player != null)
        {
            // Detaches the local-playback handler before the player is paused and released.
            _player.MediaEnded -= Player_MediaEnded;
            _player.Pause();
            _player.Dispose();
            _player = null;
        }
        SpeakingChanged?.Invoke(false);
    }

    /// <summary>
    /// Exactly these five presets take the Gemini path. All others are spoken locally.
    /// </summary>
    private static bool IsGeminiVoice(VoicePreset preset) =>
        preset is VoicePreset.GeminiPuck or VoicePreset.GeminiCharon or VoicePreset.GeminiKore
               or VoicePreset.GeminiFenrir or VoicePreset.GeminiAoede;

    /// <summary>
    /// The "Puck" default covers any non-Gemini preset passed in.
    /// </summary>
    private static string GetGeminiVoiceName(VoicePreset preset) => preset switch
    {
        VoicePreset.GeminiPuck => "Puck",
        VoicePreset.GeminiCharon => "Charon",
        VoicePreset.GeminiKore => "Kore",
        VoicePreset.GeminiFenrir => "Fenrir",
        VoicePreset.GeminiAoede => "Aoede",
        _ => "Puck"
    };

    /// <summary>
    /// Preset values without a case here are shown by their enum name.
    /// </summary>
    public static string PresetLabel(VoicePreset preset) => preset switch
    {
        VoicePreset.Friendly => "Local: Friendly",
        VoicePreset.Calm => "Local: Calm",
        VoicePreset.Grandpa => "Local: Grandpa",
        VoicePreset.Story => "Local: Story",
        VoicePreset.GeminiPuck => "AI: Puck",
        VoicePreset.GeminiCharon => "AI: Charon (Warm)",
        VoicePreset.GeminiKore => "AI: Kore (Gentle)",
        VoicePreset.GeminiFenrir => "AI: Fenrir",
        VoicePreset.GeminiAoede => "AI: Aoede",
        _ => preset.ToString()
    };

    /// <summary>
    /// Normalises line endings, drops blank lines, trims each line and joins lines with a space
    /// until the next line would push past maxLen. A single line longer than maxLen becomes its own
    /// chunk without being split. Example with maxLen 600 and lines of 400, 150 and 100 characters:
    /// 400 starts a chunk; 400+150=550 is not over 600, so they join into 551 characters;
    /// 551+100=651 is over, so that chunk is stored and 100 starts the next. The test ignores the
    /// joining space, so two 300-character lines become one 601-character chunk.
    /// </summary>
    internal List<string> ChunkText(string text, int maxLen = 600)
    {
        var chunks = new List<string>();
        text = text.Replace("\r\n", "\n").Replace("\r", "\n");
        var parts = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        string currentChunk = "";
        foreach (var p in parts)
        {
            string trimmed = p.Trim();
            if (trimmed.Length == 0) continue;

            // The length guard keeps the first line from flushing an empty chunk.
            if (currentChunk.Length + trimmed.Length > maxLen && currentChunk.Length > 0)
            {
                chunks.Add(currentChunk);
                currentChunk = trimmed;
            }
            else
            {
                currentChunk += (currentChunk.Length > 0 ? " " : "") + trimmed;
            }
        }
        if (currentChunk.Length > 0) chunks.Add(currentChunk);
        return chunks;
    }

    /// <summary>
    /// Tries each Gemini model in the waterfall. Live/native-audio models use the Live WebSocket, others the REST API.
    /// The next chunk is generated while the current chunk plays.
    /// </summary>
    private async Task<bool> SpeakGeminiChunkedAsync(string text, VoicePreset preset, string apiKey, System.Threading.CancellationToken token)
    {
        List<string> models;
        // The catalog's "live" list is used when it exists and is non-empty. Otherwise these two
        // built-in model names are tried in order.
        if (!GeminiModelCatalogService.Current.Waterfalls.TryGetValue("live", out var liveModels) || liveModels.Count <= 0)
        {
            models = new List<string>
            {
                "gemini-3.1-flash-live-preview",
                "gemini-2.5-flash-native-audio-latest"
            };
        }
        else
        {
            models = liveModels;
        }

        string voiceName = GetGeminiVoiceName(preset);
        // The region name is put into the prompt twice, to set the narrator's accent. "Australia"
        // is used only when no current region is returned.
        string region = System.Globalization.RegionInfo.CurrentRegion?.DisplayName ?? "Australia";
        string systemPrompt = "You are a warm, gentle, and clear narrator reading a web page out loud for a user in " + region +
                              ". Read the text with a natural " + region +
                              " accent and tone. Speak calmly, comfortably, and slightly slowly so that children and elderly listeners can easily follow every word. Read only the provided text clearly without adding commentary or filler.";

        // Split text into chunks of max 600 chars
        var chunks = ChunkText(text, 600);
        // Text with no non-blank lines gives no chunks, so nothing is sent.
        if (chunks.Count == 0) return false;

        // Models are tried in order. Any exception from connecting, receiving, HTTP, JSON or
        // cancellation is swallowed and the next model is tried. Once a model has produced audio
        // for at least one chunk, the method returns true and later models are not tried.
        foreach (var model in models)
        {
            try
            {
                // The protocol is chosen only from the model name. "live" or "native-audio"
                // selects the WebSocket; anything else uses REST.
                bool isLive = model.Contains("live", StringComparison.OrdinalIgnoreCase) ||
                              model.Contains("native-audio", StringComparison.OrdinalIgnoreCase);

                // Holds the playback of the previous chunk, so fetching the next chunk overlaps
                // with it.
                Task? playbackTask = null;
                // If a model yields audio for early chunks and then fails, the reading ends there
                // as a success and no other model reads the rest.
                bool firstSuccess = false;

                if (isLive)
                {
                    // The key travels in the query string, escaped so that reserved characters do
                    // not break the URI.
                    string url = "wss://generativelanguage.googleapis.com/ws/google.ai.generativelanguage.v1alpha.GenerativeService.BidiGenerateContent?key=" +
                                 Uri.EscapeDataString(apiKey);

                    using (var ws = new System.Net.WebSockets.ClientWebSocket())
                    {
                        await ws.ConnectAsync(new Uri(url), token);

                        // This setup must be the first message on the socket. It fixes the model,
                        // audio-only output, the voice and the system prompt for every turn that
                        // follows.
                        var setup = new
                        {
                            setup = new
                            {
                                model = "models/" + model,
                                generationConfig = new
                                {
                                    responseModalities = new[] { "AUDIO" },
                                    speechConfig = new
                                    {
                                        voiceConfig = new
                                        {
                                            prebuiltVoiceConfig = new { voiceName }
                                        }
                                    }
                                },
                                systemInstruction = new
                                {
                                    parts = new[] { new { text = systemPrompt } }
                                }
                            }
                        };
                        byte[] setupBytes = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(setup));
                        await ws.SendAsync(new ArraySegment<byte>(setupBytes), System.Net.WebSockets.WebSocketMessageType.Text, true, token);

                        // This 64 KiB buffer is reused for every receive on this socket.
                        var buffer = new byte[65536];
                        // Only one frame of the setup reply is read. The model counts as failed
                        // only if that frame mentions "error" and lacks "setupComplete";
                        // `continue` then disposes the socket and tries the next model.
                        var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        string setupReply = Encoding.UTF8.GetString(buffer, 0, result.Count);
                        if (setupReply.Contains("error", StringComparison.OrdinalIgnoreCase) && !setupReply.Contains("setupComplete"))
                            continue;

                        // Every chunk is sent as its own turn on the same session, and its audio
                        // is collected before the next chunk is sent.
                        for (int i = 0; i < chunks.Count; i++)
                        {
                            if (token.IsCancellationRequested) break;

                            var turn = new
                            {
                                clientContent = new
                                {
                                    turns = new[]
                                    {
                                        new { role = "user", parts = new[] { new { text = chunks[i] } } }
                                    },
                                    turnComplete = true
                                }
                            };
                            byte[] turnBytes = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(turn));
                            await ws.SendAsync(new ArraySegment<byte>(turnBytes), System.Net.WebSockets.WebSocketMessageType.Text, true, token);

                            using (var ms = new MemoryStream())
                            {
                                // Collect audio until the model finishes its turn
                                bool turnComplete = false;
                                // Collects messages until one carries turnComplete or the socket
                                // is no longer open.
                                while (!turnComplete && ws.State == System.Net.WebSockets.WebSocketState.Open)
                                {
                                    // A message can come in several frames; it is read whole before parsing.
                                    using var frames = new MemoryStream();
                                    do
                                    {
                                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                                        frames.Write(buffer, 0, result.Count);
                                    } while (!result.EndOfMessage && result.MessageType != System.Net.WebSockets.WebSocketMessageType.Close);
                                    // A Close frame ends collection. Audio already gathered for
                                    // this chunk is still played.
                                    if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) break;

                                    string message = Encoding.UTF8.GetString(frames.ToArray());
                                    // The end of the turn is found by text search for both
                                    // spacings, without parsing the JSON.
                                    if (message.Contains("\"turnComplete\":true", StringComparison.OrdinalIgnoreCase) ||
                                        message.Contains("\"turnComplete\": true", StringComparison.OrdinalIgnoreCase))
                                    {
                                        turnComplete = true;
                                    }

                                    // Messages without inline audio return null and add nothing.
                                    // Only the first audio part of each message is taken.
                                    byte[]? audio = ExtractAudioBytes(message);
                                    if (audio != null) ms.Write(audio, 0, audio.Length);
                                }

                                byte[] audioBytes = ms.ToArray();
                                // A chunk that yields no audio ends this model's reading once the
                                // earlier chunk finishes. If it was the first chunk, firstSuccess
                                // stays false and the next model is tried.
                                if (audioBytes.Length == 0)
                                {
                                    if (playbackTask != null) await playbackTask;
                                    break;
                                }

                                firstSuccess = true;

                                // Wait for previous chunk to finish before playing this one
                                if (playbackTask != null) await playbackTask;
                                if (token.IsCancellationRequested) break;

                                // Not awaited here, so the loop sends the next chunk while this
                                // one plays.
                                playbackTask = PlayAudioBytesAndWaitAsync(audioBytes, token);
                            }
                        }

                        await ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "Done", token);
                    }
                }
                else
                {
                    for (int i = 0; i < chunks.Count; i++)
                    {
                        if (token.IsCancellationRequested) break;

                        // The REST path makes one request per chunk. The prompt and voice are
                        // repeated in each request, since there is no session.
                        byte[]? chunkBytes = await GenerateGeminiRestChunkAsync(model, chunks[i], voiceName, systemPrompt, apiKey, token);

                        if (chunkBytes == null || chunkBytes.Length == 0)
                        {
                            if (playbackTask != null) await playbackTask;
                            break;
                        }

                        firstSuccess = true;

                        // Wait for previous chunk to finish before playing this one
                        if (playbackTask != null) await playbackTask;
                        if (token.IsCancellationRequested) break;

                        // Play current chunk in background while loop continues to generate the next chunk immediately
                        playbackTask = PlayAudioBytesAndWaitAsync(chunkBytes, token);
                    }
                }

                // When the reading was cancelled, `_cancelTokenSource` is already null from Stop
                // or belongs to a newer SpeakAsync call, so it must not be cleared here.
                if (firstSuccess)
                {
                    if (playbackTask != null) await playbackTask;
                    // A reading that ended by itself leaves nothing speaking.
                    if (!token.IsCancellationRequested) _cancelTokenSource = null;
                    // Hide speaker animation after finishing
                    SpeakingChanged?.Invoke(false);
                    return true;
                }
            }
            catch (Exception)
            {
            }
        }
        // Every model either threw or produced no audio for the first chunk.
        return false;
    }

    /// <summary>
    /// Requests one chunk of speech audio from the Gemini REST API.
    /// </summary>
    private async Task<byte[]?> GenerateGeminiRestChunkAsync(string model, string text, string voiceName, string systemPrompt, string apiKey, System.Threading.CancellationToken token)
    {
        // Model name and key are both escaped into the generateContent URL.
        string url = "https://generativelanguage.googleapis.com/v1beta/models/" + Uri.EscapeDataString(model) +
                     ":generateContent?key=" + Uri.EscapeDataString(apiKey);

        var payload = new
        {
            systemInstruction = new
            {
                parts = new[] { new { text = systemPrompt } }
            },
            contents = new[]
            {
                new { role = "user", parts = new[] { new { text } } }
            },
            generationConfig = new
            {
                responseModalities = new[] { "AUDIO" },
                speechConfig = new
                {
                    voiceConfig = new
                    {
                        prebuiltVoiceConfig = new { voiceName }
                    }
                }
            }
        };

        // A request that runs past 25 seconds throws. The caller's catch treats this as a model
        // failure.
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(25) };

        string json = System.Text.Json.JsonSerializer.Serialize(payload);
        using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url)
        {
            Content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json")
        };

        var response = await http.SendAsync(req, token);
        // The error body is read and then dropped. Null makes the caller end this model's reading.
        if (!response.IsSuccessStatusCode)
        {
            await response.Content.ReadAsStringAsync(token);
            return null;
        }

        string responseBody = await response.Content.ReadAsStringAsync(token);
        return ExtractAudioBytes(responseBody);
    }

    /// <summary>
    /// Plays a chunk of audio bytes and awaits its complete playback.
    /// </summary>
    private async Task PlayAudioBytesAndWaitAsync(byte[] audioBytes, System.Threading.CancellationToken token)
    {
        // Every chunk reuses this one file path in the app's local folder.
        string tempWavPath = Path.Combine(AppDataHelper.LocalFolderPath, "read-aloud-chunk.wav");
        // Raw PCM is labelled as 24000 Hz, mono, 16-bit; data that already starts with a RIFF
        // header is kept as it is.
        byte[] wavBytes = EnsureWavHeader(audioBytes, 24000, 1, 16);
        // The previous chunk's player has finished; disposing it lets go of the file.
        _player?.Dispose();
        _player = null;
        await File.WriteAllBytesAsync(tempWavPath, wavBytes, token);

        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(tempWavPath);

        var tcs = new TaskCompletionSource();
        // Cancellation completes the wait as cancelled. The catch below turns that into a normal
        // return, so the caller checks the token itself.
        token.Register(() => tcs.TrySetCanceled());

        _player = new MediaPlayer
        {
            Source = MediaSource.CreateFromStorageFile(file),
            Volume = 0.9
        };
        // Only the natural end of the media completes the wait. This player never raises
        // SpeakingChanged(false); the chunk loop raises it once after the last chunk.
        _player.MediaEnded += (s, e) => tcs.TrySetResult();

        _player.Play();
        // Raised once per chunk, so listeners may see true several times in one reading.
        SpeakingChanged?.Invoke(true);

        try { await tcs.Task; }
        catch (TaskCanceledException) { }
    }

    /// <summary>
    /// Parses a Gemini response (REST or Live) and returns the first inline audio bytes.
    /// </summary>
    private static byte[]? ExtractAudioBytes(string json)
    {
        // Malformed JSON or invalid base64 makes the method return null instead of throwing.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            System.Text.Json.JsonElement parts = default;
            bool found = false;

            // REST response structure: { "candidates": [ { "content": { "parts": [ { "inlineData": { "mimeType": "audio/pcm;rate=24000", "data": "BASE64..." } } ] } } ] }
            if (root.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0)
            {
                var firstCandidate = candidates[0];
                if (firstCandidate.TryGetProperty("content", out var content) &&
                    content.TryGetProperty("parts", out var candidateParts) && candidateParts.GetArrayLength() > 0)
                {
                    parts = candidateParts;
                    found = true;
                }
            }
            // Live Bidi response structure: { "serverContent": { "modelTurn": { "parts": [ { "inlineData": { "mimeType": "audio/pcm", "data": "BASE64..." } } ] } } }
            else if (root.TryGetProperty("serverContent", out var serverContent) &&
                     serverContent.TryGetProperty("modelTurn", out var modelTurn) &&
                     modelTurn.TryGetProperty("parts", out var liveParts) && liveParts.GetArrayLength() > 0)
            {
                parts = liveParts;
                found = true;
            }

            if (found)
            {
                // The first part with non-empty inline data wins. Any later audio parts in the
                // same message are ignored.
                foreach (var part in parts.EnumerateArray())
                {
                    if (part.TryGetProperty("inlineData", out var inlineData) &&
                        inlineData.TryGetProperty("data", out var data))
                    {
                        string? b64 = data.GetString();
                        if (!string.IsNullOrEmpty(b64))
                        {
                            return Convert.FromBase64String(b64);
                        }
                    }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Adds RIFF Wave headers to raw PCM data.
    /// </summary>
    private static byte[] EnsureWavHeader(byte[] pcmData, int sampleRate, short channels, short bitsPerSample)
    {
        // Input of more than 12 bytes that starts with "RIFF" is taken to be a complete WAV
        // already.
        if (pcmData.Length > 12 && pcmData[0] == 'R' && pcmData[1] == 'I' && pcmData[2] == 'F' && pcmData[3] == 'F')
            return pcmData; // Already has header

        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        // With 24000 Hz, 1 channel and 16 bits, byteRate is 24000×1×2 = 48000 and blockAlign is 2.
        // So 48000 bytes of PCM is one second of audio.
        int byteRate = sampleRate * channels * (bitsPerSample / 8);
        short blockAlign = (short)(channels * (bitsPerSample / 8));
        int dataSize = pcmData.Length;
        // The RIFF size covers everything after its own field: "WAVE" (4 bytes), the fmt chunk (24
        // bytes) and the data header (8 bytes), plus the data. For 48000 data bytes it is 48036,
        // and the file is 48044 bytes long.
        int totalDataLength = 36 + dataSize;

        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(totalDataLength);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        // For plain PCM, the fmt chunk body is 16 bytes long.
        writer.Write(16);
        writer.Write((short)1); // PCM format
        writer.Write(channels);
        writer.Write(sampleRate);
        writer.Write(byteRate);
        writer.Write(blockAlign);
        writer.Write(bitsPerSample);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);
        writer.Write(pcmData);

        return ms.ToArray();
    }

    /// <summary>
    /// Speaks via the Windows speech synthesizer with the preset's rate and pitch.
    /// </summary>
    private async Task<bool> SpeakLocalAsync(string text, VoicePreset preset)
    {
        // Null only when no voice is installed, which makes SpeakAsync return false.
        var voice = PickVoice(preset);
        if (voice == null) return false;

        try
        {
            using var synth = new SpeechSynthesizer { Voice = voice };
            // Rates are SSML prosody multipliers of the normal speed; for example, Grandpa speaks
            // at 0.8 times.
            string rate = preset switch
            {
                VoicePreset.Friendly => "1.2",
                VoicePreset.Calm => "0.85",
                VoicePreset.Grandpa => "0.8",
                VoicePreset.Story => "0.95",
                _ => "1.0"
            };
            string pitch = preset switch
            {
                VoicePreset.Friendly => "high",
                VoicePreset.Calm => "default",
                VoicePreset.Grandpa => "low",
                VoicePreset.Story => "default",
                _ => "default"
            };

            // The text is escaped so that characters like <, & and quotes cannot break the SSML
            // markup.
            string ssml =
                $@"<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='{voice.Language}'>
                    <prosody rate='{rate}' pitch='{pitch}'>
                        {System.Security.SecurityElement.Escape(text)}
                    </prosody>
                   </speak>";

            // The local path synthesizes the whole text in one stream, without chunking.
            var stream = await synth.SynthesizeSsmlToStreamAsync(ssml);
            _player = new MediaPlayer
            {
                Source = MediaSource.CreateFromStream(stream, stream.ContentType)
            };
            // This handler raises SpeakingChanged(false) when playback ends by itself, and Stop
            // detaches it.
            _player.MediaEnded += Player_MediaEnded;
            _player.Play();
            SpeakingChanged?.Invoke(true);
            // Returns as soon as playback starts, not when it finishes.
            return true;
        }
        catch
        {
            // Any synthesis or playback setup failure reports false.
            return false;
        }
    }

    /// <summary>
    /// Prefers voices whose language starts with the current culture's two-letter code, for example
    /// "fr" matching fr-FR and fr-CA. Failing that it tries English voices, then the first
    /// installed voice. Within the chosen list, each preset prefers a gender and falls back to the
    /// list's first voice.
    /// </summary>
    private VoiceInformation PickVoice(VoicePreset preset)
    {
        var all = SpeechSynthesizer.AllVoices;
        string lang = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

        var inLang = all.Where(v => v.Language.StartsWith(lang, StringComparison.OrdinalIgnoreCase)).ToList();
        if (!inLang.Any())
            inLang = all.Where(v => v.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase)).ToList();

        if (!inLang.Any()) return all.FirstOrDefault();

        return preset switch
        {
            VoicePreset.Friendly => inLang.FirstOrDefault(v => v.Gender == VoiceGender.Female) ?? inLang.First(),
            VoicePreset.Calm => inLang.FirstOrDefault(v => v.Gender == VoiceGender.Female) ?? inLang.First(),
            VoicePreset.Grandpa => inLang.FirstOrDefault(v => v.Gender == VoiceGender.Male) ?? inLang.First(),
            VoicePreset.Story => inLang.FirstOrDefault(v => v.Gender == VoiceGender.Male) ?? inLang.First(),
            _ => inLang.First()
        };
    }

    /// <summary>
    /// Attached only to players created by the local synthesizer path.
    /// </summary>
    private void Player_MediaEnded(MediaPlayer sender, object args)
    {
        SpeakingChanged?.Invoke(false);
    }
}
