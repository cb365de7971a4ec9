/*
 * Streams replies from the chosen AI provider: OpenAI chat completions (server-sent events) or a
 * local Ollama server (one JSON object a line). The summary and page-chat calls follow the
 * provider saved through Gen_SecureStore; StreamResponseAsync follows the caller's mode text. Key
 * and model come from Gen_SecureStore. A missing key or an HTTP or network failure comes back as
 * one readable "❌ ..." chunk, never as an exception, because the callers are event handlers
 * that catch nothing. The hosts are settings: OPENAI_BASE_URL and OLLAMA_HOST.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SoldaVik
{
    /// <summary>
    /// Each public call returns or consumes a lazy chunk sequence, and no HTTP request is sent
    /// until that sequence is enumerated, by CollectAsync or by the caller's own await foreach.
    /// </summary>
    public static class Gen_AISummarizer
    {
        /// <summary>
        /// One client serves every call; the Authorization header is set on each OpenAI request
        /// message, not on the client, so Ollama requests carry none.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        internal static string OpenAIBaseUrl => (Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://api.openai.com/v1").TrimEnd('/');
        private static string OllamaHost => (Environment.GetEnvironmentVariable("OLLAMA_HOST") ?? "http://localhost:11434").TrimEnd('/');

        public static Task<string> SummarizeAsync(string text, Action<string>? onChunk)
        {
            string prompt = $"Summarize this webpage text clearly and concisely:\n\n{text}";
            // The saved provider is matched by substring, so any value not containing "Ollama"
            // selects OpenAI.
            return CollectAsync(Stream(prompt, Gen_SecureStore.LoadProvider().Contains("Ollama")), onChunk);
        }

        public static Task ChatWithPageAsync(string question, string pageText, Action<string> onChunk)
        {
            string prompt = $"{question}\n\nAnswer the question above using only this webpage text:\n{pageText}";
            return CollectAsync(Stream(prompt, Gen_SecureStore.LoadProvider().Contains("Ollama")), onChunk);
        }

        /// <summary>mode is the selector text, "OpenAI API" or "Local Ollama".</summary>
        public static IAsyncEnumerable<string> StreamResponseAsync(string prompt, string mode) => Stream(prompt, mode.Contains("Ollama"));

        /// <summary>
        /// An empty key tests the local Ollama server with the model; any other key is checked
        /// against OpenAI's model list.
        /// </summary>
        public static async Task<string> TestKey(string key, string model)
        {
            // A blank key goes straight to StreamAsync with the given model, skipping Stream's key
            // check and the saved model.
            if (string.IsNullOrWhiteSpace(key))
            {
                string reply = await CollectAsync(StreamAsync("Reply with OK.", true, null, model), null);
                // StreamAsync reports every failure as text starting with ❌, so anything else,
                // even an empty reply, counts as success.
                return reply.StartsWith("❌", StringComparison.Ordinal) ? reply : $"✅ Ollama answered with {model}.";
            }
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, OpenAIBaseUrl + "/models");
                request.Headers.Add("Authorization", "Bearer " + key);
                using var response = await http.SendAsync(request);
                // Listing models needs only the key, so any success status means it was accepted.
                return response.IsSuccessStatusCode
                    ? $"✅ OpenAI key works ({model})."
                    : $"❌ OpenAI refused the key: {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (Exception ex)
            {
                return "❌ Could not reach OpenAI: " + (ex.InnerException ?? ex).Message;
            }
        }

        /// <summary>
        /// Each chunk goes to onChunk before it is appended, so a handler sees text in arrival
        /// order and the returned string is exactly what it was given, joined.
        /// </summary>
        private static async Task<string> CollectAsync(IAsyncEnumerable<string> chunks, Action<string>? onChunk)
        {
            var all = new StringBuilder();
            await foreach (var chunk in chunks)
            {
                onChunk?.Invoke(chunk);
                all.Append(chunk);
            }
            return all.ToString();
        }

        /// <summary>
        /// The key is read before any request: a failed read or a blank key becomes a one-item
        /// sequence holding the error, so callers loop over it as over a reply. Ollama needs no key
        /// and passes null.
        /// </summary>
        private static IAsyncEnumerable<string> Stream(string prompt, bool ollama)
        {
            string? key = null;
            if (!ollama)
            {
                try { key = Gen_SecureStore.LoadKey(); }
                catch (Exception ex) { return Once("❌ Could not read the saved API key: " + ex.Message); }
                if (string.IsNullOrWhiteSpace(key)) return Once("❌ No OpenAI API key saved. Add one in AI Settings, or choose Ollama.");
            }
            // The model is read here, when the sequence is built, not when it is enumerated.
            return StreamAsync(prompt, ollama, key, Gen_SecureStore.LoadModel());
        }

        /// <summary>
        /// Lets a ready error text stand wherever a reply sequence is expected.
        /// </summary>
        private static async IAsyncEnumerable<string> Once(string text)
        {
            yield return text;
        }

        private static async IAsyncEnumerable<string> StreamAsync(string prompt, bool ollama, string? key, string model)
        {
            // C# forbids yield return inside a try that has a catch, so SendAsync and
            // ReadLineAsync catch their own failures and hand back error texts for this iterator
            // to yield.
            var (response, error) = await SendAsync(prompt, ollama, key, model);
            if (error != null)
            {
                yield return error;
                yield break;
            }
            // Both are disposed when the loop ends, also when the consumer stops enumerating
            // early.
            using (response)
            using (var reader = new StreamReader(await response!.Content.ReadAsStreamAsync()))
            {
                while (true)
                {
                    var (line, readError) = await ReadLineAsync(reader);
                    if (readError != null) { yield return readError; yield break; }
                    if (line == null) yield break;
                    if (!ollama)
                    {
                        // Server-sent events: lines without the data: prefix, such as blank
                        // separators, are skipped, and the five-character prefix is cut, so "data:
                        // {...}" becomes "{...}".
                        if (!line.StartsWith("data:")) continue;
                        line = line.Substring(5).Trim();
                        // [DONE] is OpenAI's end marker and is not JSON, so it is caught before
                        // parsing.
                        if (line == "[DONE]") yield break;
                    }
                    if (line.Trim().Length == 0) continue;
                    var (text, done) = ParseChunk(line, ollama);
                    if (!string.IsNullOrEmpty(text)) yield return text;
                    // A chunk without text is dropped, but its done flag still ends the stream.
                    if (done) yield break;
                }
            }
        }

        /// <summary>Posts the streaming request; returns the open response, or an error text.</summary>
        private static async Task<(HttpResponseMessage?, string?)> SendAsync(string prompt, bool ollama, string? key, string model)
        {
            try
            {
                object body = ollama
                    ? new { model, prompt, stream = true }
                    : new { model, messages = new[] { new { role = "user", content = prompt } }, stream = true };
                var request = new HttpRequestMessage(HttpMethod.Post, ollama ? OllamaHost + "/api/generate" : OpenAIBaseUrl + "/chat/completions")
                {
                    Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
                };
                if (!ollama) request.Headers.Add("Authorization", "Bearer " + key);
                // ResponseHeadersRead returns once the headers arrive, so the body is read as it
                // streams rather than buffered whole; on success the caller owns the response and
                // disposes it.
                var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                if (response.IsSuccessStatusCode) return (response, null);
                // On an error status the body, for example OpenAI's JSON error object, is put into
                // the text: a 401 gives "❌ OpenAI error 401: {...}".
                string detail = await response.Content.ReadAsStringAsync();
                response.Dispose();
                return (null, $"❌ {(ollama ? "Ollama" : "OpenAI")} error {(int)response.StatusCode}: {detail}");
            }
            catch (Exception ex)
            {
                return (null, $"❌ Could not reach {(ollama ? "Ollama at " + OllamaHost : "OpenAI at " + OpenAIBaseUrl)}: {(ex.InnerException ?? ex).Message}");
            }
        }

        private static async Task<(string?, string?)> ReadLineAsync(StreamReader reader)
        {
            // A null line with no error means the stream ended, even without a done marker.
            try { return (await reader.ReadLineAsync(), null); }
            catch (Exception ex) { return (null, "❌ The reply stream broke off: " + ex.Message); }
        }

        /// <summary>
        /// OpenAI sends choices[0].delta.content; Ollama sends response and done, or error.
        /// </summary>
        private static (string?, bool) ParseChunk(string json, bool ollama)
        {
            // A line that is not JSON, or lacks choices, ends the stream with a ❌ text instead of
            // an exception.
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (ollama)
                {
                    if (root.TryGetProperty("error", out var err)) return ("❌ Ollama: " + err.GetString(), true);
                    // A missing done counts as not finished, so the loop reads on.
                    bool done = root.TryGetProperty("done", out var d) && d.GetBoolean();
                    return (root.TryGetProperty("response", out var r) ? r.GetString() : null, done);
                }
                // OpenAI chunks never end the stream here; only [DONE] or the body's end does.
                var choice = root.GetProperty("choices")[0];
                return (choice.TryGetProperty("delta", out var delta) && delta.TryGetProperty("content", out var c) ? c.GetString() : null, false);
            }
            catch (Exception ex)
            {
                return ("❌ Unreadable reply: " + ex.Message, true);
            }
        }
    }
}
