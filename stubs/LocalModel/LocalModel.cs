// Stand-in for a local AI model: a plain OpenAI-style chat-completions server on loopback, so
// that AiClient's local path runs without a real model. It is no language model: each reply is
// computed from the request (the user's text with its spacing tidied and its first letter
// capitalised; with max_tokens, only that many of its last words).
// Start: dotnet run --project stubs/LocalModel -- <port>   (then endpoint http://127.0.0.1:<port>/v1)
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Lumina.Stubs;

public static class LocalModel
{
    public static void Main(string[] args)
    {
        using var listener = Start(int.Parse(args[0]));
        Console.WriteLine($"Local model stand-in on http://127.0.0.1:{args[0]}/v1");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> and answers on a background thread.</summary>
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                try { Answer(listener.GetContext()); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { }
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Answer(HttpListenerContext ctx)
    {
        JsonNode reply;
        int status = 200;
        using (var reader = new StreamReader(ctx.Request.InputStream))
        {
            var body = ctx.Request.HttpMethod == "POST" && ctx.Request.Url!.AbsolutePath.EndsWith("/chat/completions")
                ? JsonNode.Parse(reader.ReadToEnd()) : null;
            if (body?["messages"] is JsonArray messages && messages.LastOrDefault(m => (string?)m?["role"] == "user") is { } user)
            {
                var words = ((string?)user["content"] ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (body["max_tokens"] is JsonValue max) words = words.TakeLast(max.GetValue<int>()).ToArray();
                var text = string.Join(' ', words);
                if (text.Length > 0) text = char.ToUpperInvariant(text[0]) + text[1..];
                reply = new JsonObject
                {
                    ["object"] = "chat.completion",
                    ["model"] = (string?)body["model"],
                    ["choices"] = new JsonArray(new JsonObject
                    {
                        ["index"] = 0,
                        ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text },
                        ["finish_reason"] = "stop",
                    }),
                };
            }
            else
            {
                status = 404;
                reply = new JsonObject { ["error"] = new JsonObject { ["message"] = "unknown request " + ctx.Request.Url!.AbsolutePath } };
            }
        }
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
}
