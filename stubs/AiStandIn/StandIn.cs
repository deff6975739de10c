// Stand-in for the OpenAI, Azure OpenAI, Anthropic and Ollama HTTP APIs: the routes and each API's
// wire format. The replies come from Answers.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CyroDex.Stubs.AiStandIn;

public static class StandIn
{
    /// <summary>
    /// Starts the server on 127.0.0.1 at the port (0 picks a free one; app.Urls then holds the address).
    /// Stop it with StopAsync or DisposeAsync.
    /// </summary>
    public static async Task<WebApplication> StartAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        // OpenAI (Endpoint .../v1) and Anthropic share GET /v1/models; Anthropic's client sends anthropic-version.
        app.MapGet("/v1/models", c => c.Request.Headers.ContainsKey("anthropic-version")
            ? Keyed(c, "x-api-key", AnthropicRefusal, () => Json(c, new
            {
                data = new[] { new { type = "model", id = "claude-sonnet-4-20250514", display_name = "Claude Sonnet 4", created_at = "2025-05-14T00:00:00Z" } },
                has_more = false, first_id = "claude-sonnet-4-20250514", last_id = "claude-sonnet-4-20250514"
            }))
            : Keyed(c, "Authorization", OpenAiRefusal, () => Json(c, new
            {
                @object = "list",
                data = new[] { new { id = "gpt-4o-mini", @object = "model", created = 1721172741, owned_by = "system" } }
            })));
        // The model id in the body is not checked here, so any id gets a reply, where the real
        // services refuse unknown models.
        app.MapPost("/v1/chat/completions", c => Keyed(c, "Authorization", OpenAiRefusal, () => OpenAiChat(c, null)));
        app.MapPost("/openai/deployments/{name}/chat/completions", c => Keyed(c, "api-key", AzureRefusal, () => OpenAiChat(c, (string)c.Request.RouteValues["name"]!)));
        // max_tokens is not read, while the real Messages API rejects a request that lacks it.
        app.MapPost("/v1/messages", c => Keyed(c, "x-api-key", AnthropicRefusal, () => AnthropicMessages(c)));
        // Like /v1/models, this lists one fixed model, where a real Ollama lists the models
        // present on its machine.
        app.MapGet("/api/tags", c => Json(c, new
        {
            models = new[] { new { name = "llama3.2:latest", model = "llama3.2:latest", modified_at = "2025-01-01T00:00:00Z", size = 2019393189 } }
        }));
        app.MapPost("/api/chat", OllamaChat);

        await app.StartAsync();
        return app;
    }

    private static readonly object OpenAiRefusal = new { error = new { message = "You didn't provide a valid API key.", type = "invalid_request_error", param = (string?)null, code = "invalid_api_key" } };
    private static readonly object AzureRefusal = new { error = new { code = "401", message = "Access denied due to invalid subscription key or wrong API endpoint." } };
    private static readonly object AnthropicRefusal = new { type = "error", error = new { type = "authentication_error", message = "invalid x-api-key" } };

    /// <summary>
    /// Any non-empty key passes; a missing or empty one gets 401 with the API's error JSON.
    /// </summary>
    private static Task Keyed(HttpContext c, string header, object refusal, Func<Task> next)
    {
        var key = c.Request.Headers[header].ToString();
        if (header == "Authorization") key = key.StartsWith("Bearer ") ? key[7..].Trim() : "";
        return key.Length > 0 ? next() : Json(c, refusal, 401);
    }

    private static Task Json(HttpContext c, object body, int status = 200)
    {
        c.Response.StatusCode = status;
        return c.Response.WriteAsJsonAsync(body);
    }

    /// <summary>
    /// The system text (system-role messages and Anthropic's system field) and the last user message.
    /// </summary>
    private static async Task<(JsonNode Body, string Reply)> ReadAsync(HttpContext c)
    {
        var body = (await JsonNode.ParseAsync(c.Request.Body))!;
        var messages = body["messages"]!.AsArray();
        string Text(JsonNode? m) => m?["content"]?.ToString() ?? "";
        var system = string.Join("\n\n", messages.Where(m => (string?)m!["role"] == "system").Select(Text).Prepend(body["system"]?.ToString() ?? ""));
        return (body, Answers.Reply(system, Text(messages.LastOrDefault(m => (string?)m!["role"] == "user"))));
    }

    /// <summary>
    /// The reply in word-sized pieces that add up to it.
    /// </summary>
    private static IEnumerable<string> Pieces(string reply) => Regex.Split(reply, @"(?<=\s)").Where(p => p.Length > 0);

    private static async Task Stream(HttpContext c, string contentType, IEnumerable<string> chunks)
    {
        c.Response.ContentType = contentType;
        foreach (var chunk in chunks)
        {
            await c.Response.WriteAsync(chunk);
            await c.Response.Body.FlushAsync();
        }
    }

    private static string Event(string? name, object data) =>
        (name == null ? "" : $"event: {name}\n") + $"data: {(data as string ?? JsonSerializer.Serialize(data))}\n\n";

    private static async Task OpenAiChat(HttpContext c, string? deployment)
    {
        var (body, reply) = await ReadAsync(c);
        var (id, model, created) = ("chatcmpl-" + Guid.NewGuid().ToString("N")[..24], deployment ?? (string?)body["model"], DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if ((bool?)body["stream"] != true)
        {
            // The response has no usage token counts, which the real chat completion includes.
            await Json(c, new
            {
                id, @object = "chat.completion", created, model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } }
            });
            return;
        }
        object Chunk(object delta, string? finish) => new { id, @object = "chat.completion.chunk", created, model, choices = new[] { new { index = 0, delta, finish_reason = finish } } };
        await Stream(c, "text/event-stream", Pieces(reply).Select(p => Event(null, Chunk(new { content = p }, null)))
            .Prepend(Event(null, Chunk(new { role = "assistant", content = "" }, null)))
            .Append(Event(null, Chunk(new { }, "stop")))
            .Append(Event(null, "[DONE]")));
    }

    private static async Task AnthropicMessages(HttpContext c)
    {
        var (body, reply) = await ReadAsync(c);
        if ((string?)body["messages"]!.AsArray().FirstOrDefault()?["role"] != "user")
        {
            await Json(c, new { type = "error", error = new { type = "invalid_request_error", message = "messages: first message must use the \"user\" role" } }, 400);
            return;
        }
        var (id, model) = ("msg_" + Guid.NewGuid().ToString("N")[..24], (string?)body["model"]);
        if ((bool?)body["stream"] != true)
        {
            // The response has no usage token counts, which the real Messages API includes.
            await Json(c, new
            {
                id, type = "message", role = "assistant", model,
                content = new[] { new { type = "text", text = reply } },
                stop_reason = "end_turn", stop_sequence = (string?)null
            });
            return;
        }
        await Stream(c, "text/event-stream", Pieces(reply)
            .Select(p => Event("content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = p } }))
            .Prepend(Event("content_block_start", new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } }))
            .Prepend(Event("message_start", new { type = "message_start", message = new { id, type = "message", role = "assistant", model, content = Array.Empty<object>() } }))
            .Append(Event("content_block_stop", new { type = "content_block_stop", index = 0 }))
            .Append(Event("message_delta", new { type = "message_delta", delta = new { stop_reason = "end_turn" } }))
            .Append(Event("message_stop", new { type = "message_stop" })));
    }

    private static async Task OllamaChat(HttpContext c)
    {
        var (body, reply) = await ReadAsync(c);
        var model = (string?)body["model"];
        object Line(string content, bool done) => new { model, created_at = DateTime.UtcNow.ToString("O"), message = new { role = "assistant", content }, done };
        // Ollama streams unless the request says "stream": false.
        if ((bool?)body["stream"] == false)
            await Json(c, Line(reply, true));
        else
            await Stream(c, "application/x-ndjson", Pieces(reply).Select(p => Line(p, false)).Append(Line("", true))
                .Select(l => JsonSerializer.Serialize(l) + "\n"));
    }
}
