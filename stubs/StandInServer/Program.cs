/*
 * STAND-IN server for the hosts this machine lacks, on http://localhost:11434/ (port: first
 * argument):
 *   - OpenAI API: POST /v1/chat/completions (plain JSON, or server-sent events with "stream"),
 *     GET /v1/models; 401 unless the Bearer key starts with "sk-".
 *   - Ollama: POST /api/generate, one JSON object a line.
 *   - Licence backend: POST /briladex/backend/final/registeruser.php accepts an email holding an
 *     "@"; verifylicense.php ALWAYS refuses; create_wallet.php refuses.
 * The model is a stand-in: its reply is computed from the request's last message or prompt (word
 * count, first sentence, last line), never a fixed answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

static class Program
{
    static void Main(string[] args)
    {
        string port = args.Length > 0 ? args[0] : "11434";
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        Console.WriteLine($"Stand-in server listening on http://localhost:{port}/");
        while (true)
        {
            var context = listener.GetContext();
            Task.Run(() => Handle(context));
        }
    }

    static void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = request.Url.AbsolutePath;
            // Any Bearer key starting with sk- is accepted on /v1/ paths; real OpenAI checks the
            // key itself and refuses unknown ones with 401.
            if (path.EndsWith(".php"))
                Licence(response, Path.GetFileName(path), HttpUtility.ParseQueryString(body));
            else if (path == "/api/generate")
                Ollama(response, JsonDocument.Parse(body).RootElement);
            else if (path.StartsWith("/v1/") && !(request.Headers["Authorization"] ?? "").StartsWith("Bearer sk-"))
                Send(response, 401, "application/json", "{\"error\":{\"message\":\"Incorrect API key provided.\",\"type\":\"invalid_request_error\"}}");
            else if (path == "/v1/models")
                Send(response, 200, "application/json", "{\"object\":\"list\",\"data\":[{\"id\":\"gpt-4o-mini\"},{\"id\":\"gpt-4o\"},{\"id\":\"gpt-4-turbo\"}]}");
            else if (path == "/v1/chat/completions")
                Chat(response, JsonDocument.Parse(body).RootElement);
            else
                Send(response, 404, "text/plain", "Not found: " + path);
        }
        catch (Exception ex)
        {
            try { Send(response, 400, "application/json", JsonSerializer.Serialize(new { error = new { message = ex.Message } })); } catch { }
        }
    }

    static void Licence(HttpListenerResponse response, string page, System.Collections.Specialized.NameValueCollection form)
    {
        string email = form["email"] ?? "";
        string text = page switch
        {
            "registeruser.php" => email.Contains("@")
                ? $"success: registration received for {email}; a licence token is sent by email."
                : "error: a well-formed email address is required.",
            "verifylicense.php" => "error: licence refused, token invalid.",
            "create_wallet.php" => "error: wallet refused, no verified licence.",
            _ => "error: unknown page."
        };
        Send(response, 200, "text/plain", text);
    }

    static void Chat(HttpListenerResponse response, JsonElement request)
    {
        var messages = request.GetProperty("messages");
        // Only the last message is read, so the system message, earlier turns and max_tokens do
        // not change the reply, unlike real chat completions.
        string reply = Reply(messages[messages.GetArrayLength() - 1].GetProperty("content").GetString());
        string model = request.TryGetProperty("model", out var m) ? m.GetString() : "stand-in";
        if (!(request.TryGetProperty("stream", out var s) && s.GetBoolean()))
        {
            Send(response, 200, "application/json", JsonSerializer.Serialize(new
            {
                @object = "chat.completion",
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } }
            }));
            return;
        }
        // Stream chunks carry only model and a content delta; real OpenAI chunks also carry an id,
        // object "chat.completion.chunk" and a final finish_reason.
        Stream(response, "text/event-stream", Pieces(reply)
            .Select(p => "data: " + JsonSerializer.Serialize(new { model, choices = new[] { new { index = 0, delta = new { content = p } } } }) + "\n\n")
            .Concat(new[] { "data: [DONE]\n\n" }));
    }

    static void Ollama(HttpListenerResponse response, JsonElement request)
    {
        // Any model name is accepted here; a real Ollama server answers a model it does not have
        // with an error.
        string reply = Reply(request.GetProperty("prompt").GetString());
        string model = request.TryGetProperty("model", out var m) ? m.GetString() : "stand-in";
        if (request.TryGetProperty("stream", out var s) && !s.GetBoolean())
        {
            Send(response, 200, "application/json", JsonSerializer.Serialize(new { model, response = reply, done = true }));
            return;
        }
        Stream(response, "application/x-ndjson", Pieces(reply)
            .Select(p => JsonSerializer.Serialize(new { model, response = p, done = false }) + "\n")
            .Concat(new[] { JsonSerializer.Serialize(new { model, response = "", done = true }) + "\n" }));
    }

    /// <summary>The stand-in model: a reply made from the text it was given.</summary>
    static string Reply(string text)
    {
        string[] lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        int words = Regex.Matches(text, @"\S+").Count;
        string first = Regex.Match(string.Join(" ", lines), @"^.*?([.!?:](\s|$)|$)").Value.Trim();
        return $"Stand-in model reply ({words} words received).\nBegins: {Cut(first)}\nEnds: {Cut(lines.LastOrDefault() ?? "")}";
    }

    static string Cut(string s) => s.Length > 120 ? s.Substring(0, 120) + "…" : s;

    /// <summary>Splits a reply into word-sized pieces, spaces kept, as a model streams it.</summary>
    static IEnumerable<string> Pieces(string reply) => Regex.Split(reply, @"(?<=\s)").Where(p => p.Length > 0);

    static void Stream(HttpListenerResponse response, string contentType, IEnumerable<string> parts)
    {
        response.ContentType = contentType;
        response.SendChunked = true;
        using (var writer = new StreamWriter(response.OutputStream, new UTF8Encoding(false)))
            foreach (string part in parts)
            {
                writer.Write(part);
                writer.Flush();
            }
        response.Close();
    }

    static void Send(HttpListenerResponse response, int status, string contentType, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        response.StatusCode = status;
        response.ContentType = contentType + "; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }
}
