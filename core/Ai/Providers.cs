/*
 * Sends the system prompt and the pseudonymized input to either the Claude Messages API or an
 * Ollama chat endpoint, and reduces each outcome to an AiResult. Both providers append
 * FindingSchema.Instructions to the system text. Each builds its POST through AiHttp.Post and
 * passes a reader that pulls out the reply text and token counts. AiHttp.SendAsync turns HTTP
 * errors, timeouts, cancellation and malformed replies into Failed, LimitReached or
 * InvalidResponse results rather than throwing them.
 */
using System.Text;
using System.Text.Json;

namespace SecManager.Core.Ai;

/// <summary>
/// Token counts are 0 when the reply gives none or the request failed before a reply.
/// </summary>
public sealed record AiResult(AiOutcome Outcome, string? Text, string? Error, int InputTokens, int OutputTokens);

/// <summary>KI-Anbieter; meldet Fehler im Ergebnis, statt zu werfen.</summary>
public interface IAiProvider
{
    Task<AiResult> CompleteAsync(string system, string input, CancellationToken ct);
}

/// <summary>Claude über die Messages-API des Herstellers, mit eigenem API-Schlüssel.</summary>
public sealed class ClaudeProvider(Func<string?> apiKey, string model) : IAiProvider
{
    internal const string Endpoint = "https://api.anthropic.com/v1/messages";

    public Task<AiResult> CompleteAsync(string system, string input, CancellationToken ct)
    {
        var key = apiKey();
        // Returns NoKey without any network access.
        if (string.IsNullOrWhiteSpace(key)) return Task.FromResult(new AiResult(AiOutcome.NoKey, null, "Kein API-Schlüssel hinterlegt.", 0, 0));
        // max_tokens 1024 caps the length of the reply.
        var req = AiHttp.Post(Endpoint, new
        {
            model, max_tokens = 1024, system = system + "\n\n" + FindingSchema.Instructions,
            messages = new[] { new { role = "user", content = input } }
        });
        req.Headers.Add("x-api-key", key);
        req.Headers.Add("anthropic-version", "2023-06-01");
        // Concatenates only the content blocks of type "text". Tokens come from usage.input_tokens
        // and usage.output_tokens.
        return AiHttp.SendAsync(req, r => AiHttp.Done(
            string.Concat(r.GetProperty("content").EnumerateArray()
                .Where(b => b.TryGetProperty("type", out var t) && t.GetString() == "text")
                .Select(b => b.GetProperty("text").GetString())),
            AiHttp.Int(r, "usage", "input_tokens"), AiHttp.Int(r, "usage", "output_tokens")), ct);
    }
}

/// <summary>Lokales Modell über die Chat-API von Ollama unter der angegebenen Adresse.</summary>
public sealed class OllamaProvider(string baseUrl, string model) : IAiProvider
{
    public Task<AiResult> CompleteAsync(string system, string input, CancellationToken ct)
    {
        // Trims trailing slashes before adding "/api/chat", so a base URL ending in "/" still
        // gives a single slash. Only http and https pass.
        if (!Uri.TryCreate((baseUrl ?? "").Trim().TrimEnd('/') + "/api/chat", UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
            return Task.FromResult(new AiResult(AiOutcome.Failed, null, "Ungültige Ollama-Adresse.", 0, 0));
        // stream false makes Ollama answer with one JSON document, and format "json" asks the
        // model for JSON output.
        var req = AiHttp.Post(url.AbsoluteUri, new
        {
            model, stream = false, format = "json",
            messages = new[] { new { role = "system", content = system + "\n\n" + FindingSchema.Instructions }, new { role = "user", content = input } }
        });
        // Tokens come from prompt_eval_count and eval_count, and missing counts become 0.
        return AiHttp.SendAsync(req, r => AiHttp.Done(r.GetProperty("message").GetProperty("content").GetString(),
            AiHttp.Int(r, "prompt_eval_count"), AiHttp.Int(r, "eval_count")), ct);
    }
}

/// <summary>Gemeinsamer HTTP-Weg der Anbieter: jeder Fehler wird zum Ergebnis.</summary>
internal static class AiHttp
{
    /// <summary>
    /// One shared client with a three-minute timeout serves every request.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(3) };

    internal static HttpRequestMessage Post(string url, object body) =>
        new(HttpMethod.Post, url) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    internal static int Int(JsonElement r, params string[] path)
    {
        // Walks the nested property names. Any missing step or non-object value yields 0.
        foreach (var p in path) if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty(p, out r)) return 0;
        // Numbers outside the int range also yield 0.
        return r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out var n) ? n : 0;
    }

    /// <summary>
    /// An empty reply becomes InvalidResponse but keeps its token counts, so the caller can still
    /// record the usage.
    /// </summary>
    internal static AiResult Done(string? text, int input, int output) => string.IsNullOrWhiteSpace(text)
        ? new(AiOutcome.InvalidResponse, null, "Leere Antwort des Modells.", input, output)
        : new(AiOutcome.Ok, text, null, input, output);

    internal static async Task<AiResult> SendAsync(HttpRequestMessage req, Func<JsonElement, AiResult> read, CancellationToken ct)
    {
        AiResult Fail(AiOutcome o, string e) => new(o, null, e, 0, 0);
        // Cancellation through the caller's token is reported as "Abgebrochen". Any other
        // OperationCanceledException is reported as a timeout, because HttpClient timeouts surface
        // as cancellation while the caller's token is not cancelled.
        try
        {
            using (req)
            using (var resp = await Client.SendAsync(req, ct))
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                // HTTP 429 maps to LimitReached. Every other failure status maps to Failed, with
                // the provider's error text.
                if (!resp.IsSuccessStatusCode)
                    return Fail((int)resp.StatusCode == 429 ? AiOutcome.LimitReached : AiOutcome.Failed, $"HTTP {(int)resp.StatusCode}: {ErrorText(body)}");
                using var doc = JsonDocument.Parse(body);
                // GetProperty throws KeyNotFoundException for a missing property and GetString
                // throws InvalidOperationException on the wrong kind. Both are caught below as
                // InvalidResponse.
                return read(doc.RootElement);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Fail(AiOutcome.Failed, "Abgebrochen."); }
        catch (OperationCanceledException) { return Fail(AiOutcome.Failed, "Zeitüberschreitung: keine Antwort."); }
        catch (HttpRequestException ex) { return Fail(AiOutcome.Failed, "Nicht erreichbar: " + ex.Message); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        { return Fail(AiOutcome.InvalidResponse, "Unerwartete Antwort: " + ex.Message); }
    }

    /// <summary>Fehlermeldung aus {"error": "…"} oder {"error": {"message": "…"}}, sonst der Anfang des Texts.</summary>
    private static string ErrorText(string body)
    {
        try
        {
            using var d = JsonDocument.Parse(body);
            if (d.RootElement.ValueKind == JsonValueKind.Object && d.RootElement.TryGetProperty("error", out var e))
                return e.ValueKind == JsonValueKind.String ? e.GetString()! : e.TryGetProperty("message", out var m) ? m.ToString() : e.ToString();
        }
        catch (JsonException) { }
        // When the body is not JSON or has no error field, the first 200 characters are returned.
        return body.Length > 200 ? body[..200] : body;
    }
}
