using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lumina.Core;

public enum AiTask { FixGrammar, Improve, Shorten, Summarize, Formal, InlineNextLine }

/// <summary>An AI answer. RemainingToday is the cloud's count of actions left, -1 for a local model.</summary>
public sealed record AiResult(bool Ok, string Error, string Text, int RemainingToday)
{
    public static AiResult Fail(string error) => new(false, error, "", -1);
}

/// <summary>The account's plan, as the Lumina service reports it.</summary>
public sealed record PlanInfo(string Plan, bool Pro, DateTime? TrialEnds, int AiLeftToday, int AiDailyLimit);

/// <summary>
/// Runs AI tasks on the Lumina service (with the account's token) or on a local OpenAI-style
/// chat-completions endpoint. Never throws: failures come back as results with an Error.
/// </summary>
public sealed class AiClient(Settings s, Func<string?> token)
{
    private const string Origin = "https://service.example/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>The palette rows, in order; icons are Theme.Icons keys.</summary>
    public static readonly IReadOnlyDictionary<AiTask, (string Label, string Icon)> Labels =
        new Dictionary<AiTask, (string, string)>
        {
            // InlineNextLine is left out, so it gets no palette row.
            [AiTask.FixGrammar] = ("Fix grammar & spelling", "check"),
            [AiTask.Improve] = ("Improve writing", "sparkle"),
            [AiTask.Shorten] = ("Make it shorter", "edit"),
            [AiTask.Summarize] = ("Summarize", "summary"),
            [AiTask.Formal] = ("Make it formal", "person"),
        };

    /// <summary>
    /// Every AiTask needs an entry here. LocalAsync indexes this dictionary, and a missing entry
    /// throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<AiTask, string> Instructions = new()
    {
        [AiTask.FixGrammar] = "Fix the grammar, spelling and punctuation of the user's text.",
        [AiTask.Improve] = "Improve the writing of the user's text: clearer and more natural.",
        [AiTask.Shorten] = "Make the user's text shorter without losing its meaning.",
        [AiTask.Summarize] = "Summarize the user's text in one to three sentences.",
        [AiTask.Formal] = "Rewrite the user's text in a formal tone.",
        [AiTask.InlineNextLine] = "Continue the user's text with a few words on the same line. Do not repeat it.",
    };

    public bool UsesCloud => s.AiSource == "lumina";

    /// <summary>
    /// The cloud needs only a token, while the local model needs the switch on plus an endpoint and
    /// a model name.
    /// </summary>
    public bool Ready => UsesCloud
        ? !string.IsNullOrEmpty(token())
        : s.LlmEnabled && s.LlmEndpoint.Length > 0 && s.LlmModel.Length > 0;

    public Task<AiResult> RunAsync(AiTask task, string text) =>
        UsesCloud ? CloudAsync(task, text) : LocalAsync(task, text, CancellationToken.None);

    private async Task<AiResult> LocalAsync(AiTask task, string text, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["model"] = s.LlmModel,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = Instructions[task] + " Keep its language. Reply with the text only." },
                new JsonObject { ["role"] = "user", ["content"] = text }),
            ["stream"] = false,
            ["temperature"] = 0.2,
        };
        if (task == AiTask.InlineNextLine)
        {
            // A limit of 16 tokens and a stop at the first newline keep the continuation short and
            // on one line.
            body["max_tokens"] = 16;
            body["stop"] = new JsonArray("\n");
        }
        // Trailing slashes are trimmed, so "…/v1/" and "…/v1" both end as "…/v1/chat/completions".
        // Only the http and https schemes pass.
        if (!Uri.TryCreate(s.LlmEndpoint.TrimEnd('/') + "/chat/completions", UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
            return AiResult.Fail($"Couldn't connect: “{s.LlmEndpoint}” is not an http:// or https:// address.");
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        // Without a key, no Authorization header is sent.
        if (s.LlmApiKey.Length > 0) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.LlmApiKey);
        var (j, error) = await SendAsync(req, ct);
        if (j == null) return AiResult.Fail(error);
        // The answer is read from the OpenAI-style shape, the first choice's message content. Any
        // missing step yields the no-answer error.
        var content = j["choices"]?[0]?["message"]?["content"]?.GetValue<string>();
        return content == null ? AiResult.Fail("The model sent no answer.") : new AiResult(true, "", Clean(content), -1);
    }

    private async Task<AiResult> CloudAsync(AiTask task, string text)
    {
        if (string.IsNullOrEmpty(token())) return AiResult.Fail("Sign in to use Lumina AI.");
        using var req = new HttpRequestMessage(HttpMethod.Post, Origin + "api/ai")
        { Content = JsonContent.Create(new JsonObject { ["task"] = task.ToString(), ["text"] = text }) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token());
        var (j, error) = await SendAsync(req, CancellationToken.None);
        return j == null ? AiResult.Fail(error)
            : new AiResult(true, "", Clean(j["text"]?.GetValue<string>() ?? ""), j["ai_left_today"]?.GetValue<int>() ?? -1);
    }

    /// <summary>Speech to text on the Lumina service: a 16 kHz mono WAV; "" when nothing was heard.</summary>
    public async Task<AiResult> TranscribeAsync(byte[] wav, double seconds)
    {
        if (string.IsNullOrEmpty(token())) return AiResult.Fail("Sign in to use voice typing.");
        using var req = new HttpRequestMessage(HttpMethod.Post,
            Origin + "api/voice/transcribe?seconds=" + seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))
        { Content = new ByteArrayContent(wav) { Headers = { ContentType = new("audio/wav") } } };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token());
        var (j, error) = await SendAsync(req, CancellationToken.None);
        return j == null ? AiResult.Fail(error) : new AiResult(true, "", (j["text"]?.GetValue<string>() ?? "").Trim(), -1);
    }

    /// <summary>Asks the local model for a short reply; the message says how long it took or why it failed.</summary>
    public async Task<(bool ok, string message)> TestAsync()
    {
        // LlmEnabled is not checked, so a model can be tried before it is switched on.
        if (s.LlmEndpoint.Length == 0 || s.LlmModel.Length == 0) return (false, "Enter the endpoint and the model name first.");
        // The 15-second token ends the test sooner than the client's 60-second timeout. Both
        // surface as "The request timed out."
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var sw = Stopwatch.StartNew();
        // The stopwatch covers the whole round trip, including the model's generation.
        var r = await LocalAsync(AiTask.FixGrammar, "hello", cts.Token);
        return r.Ok ? (true, $"{s.LlmModel} replied in {sw.ElapsedMilliseconds} ms") : (false, r.Error);
    }

    private static async Task<(JsonNode? Json, string Error)> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        try
        {
            using var resp = await Http.SendAsync(req, ct);
            // The body is read as text first, so a non-JSON body such as an HTML error page falls
            // back to the status line instead of throwing.
            var text = await resp.Content.ReadAsStringAsync(ct);
            JsonNode? j = null;
            try { j = JsonNode.Parse(text); } catch (JsonException) { }
            // Success needs a 2xx status and a JSON object, so an array or a plain value counts as
            // a failure.
            if (resp.IsSuccessStatusCode && j is JsonObject) return (j, "");
            // The error field may be a plain string or an object carrying a message.
            var error = (j as JsonObject)?["error"] switch
            {
                JsonValue v => v.ToString(),
                JsonObject o => o["message"]?.ToString(),
                _ => null,
            };
            // With no usable error field, the message is the status line, for example "HTTP 502
            // Bad Gateway".
            return (null, error ?? $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Only these three exception types become messages. TaskCanceledException covers both
            // the client timeout and the caller's token.
            return (null, ex is TaskCanceledException ? "The request timed out." : "Couldn't connect: " + ex.Message);
        }
    }

    /// <summary>Drops the quotes or code fence a model may wrap its answer in.</summary>
    private static string Clean(string text)
    {
        var t = text.Trim();
        // Length >= 6 keeps a bare "```", which both starts and ends with the fence, from an
        // invalid 3..^3 range. For example, "```hi```" gives "hi".
        if (t.StartsWith("```") && t.EndsWith("```") && t.Length >= 6) t = t[3..^3].Trim();
        // The fence is stripped before the quotes, so a quoted answer inside a fence loses both.
        if (t.Length >= 2 && t[0] == '"' && t[^1] == '"') t = t[1..^1].Trim();
        return t;
    }
}
