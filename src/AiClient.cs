/*
 * Turns the saved AI settings into one HTTP request that sends a system prompt and a user prompt
 * and returns the reply text. AiSettings reads and writes the provider, key, model and base URL
 * through Db. HttpProvider.Create picks the Gemini, Claude or OpenAI-compatible request shape from
 * the provider name. Every request goes through one shared HttpClient, and Url and Model swap in
 * AiSettings.Defaults when the stored value does not suit the chosen provider. A non-success
 * status becomes an exception that carries the response body.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObriTro;

/// <summary>Provider AI: cloud (API key) + lokal Ollama. Dipilih user di Settings.</summary>
public class AiSettings
{
    /// <summary>
    /// Create, Defaults, IsCloud and Model match on these exact strings, so renaming an entry
    /// changes its branch. "Offline (tanpa AI)" has no Defaults case and falls to the local
    /// default.
    /// </summary>
    public static readonly string[] Providers =
        { "Offline (tanpa AI)", "Gemini (gratis)", "Groq (gratis)", "OpenRouter (gratis)",
          "Ollama Cloud", "Ollama lokal", "OpenAI", "Claude", "Grok (xAI)" };

    public string Provider = "Ollama lokal";
    public string ApiKey = "";       // kunci provider saat ini (dari vault)
    public string Model  = "";
    public string BaseUrl = "";

    public static AiSettings Load()
    {
        var prov = Db.Get("provider");
        if (prov == "") prov = "Ollama lokal";
        var key = Db.GetSecret("apikey_" + prov);   // kunci per-provider
        // When the provider has no key of its own, this uses the shared key that Save last wrote,
        // which may belong to another provider.
        if (key == "") key = Db.GetSecret("apikey"); // migrasi kunci lama
        var model = Db.Get("model");
        // Clearing this stored model both here and in Db makes Model fall back to the provider
        // default on every later load.
        if (model == "llama-3.3-70b-versatile") { model = ""; Db.Set("model", ""); } // buang default Groq basi
        return new AiSettings { Provider = prov, ApiKey = key, Model = model, BaseUrl = Db.Get("baseurl") };
    }
    public void Save()
    {
        Db.Set("provider", Provider);
        // The key is written twice: once under the shared name that Load falls back to, and once
        // under the provider's own name that KeyFor reads.
        Db.SetSecret("apikey", ApiKey);                 // kunci aktif (dibaca AI)
        Db.SetSecret("apikey_" + Provider, ApiKey);     // tersimpan & terisolasi per AI
        Db.Set("model", Model);
        Db.Set("baseurl", BaseUrl);
    }
    /// <summary>
    /// Unlike Load, there is no fallback to the shared key here, so a provider with nothing saved
    /// gives whatever Db returns for that name.
    /// </summary>
    public static string KeyFor(string provider) => Db.GetSecret("apikey_" + provider);

    /// <summary>Model DEFAULT per provider. Ollama = LOKAL.</summary>
    public static (string Base, string Model) Defaults(string p) => p switch
    {
        "Gemini (gratis)" or "Gemini" => ("https://generativelanguage.googleapis.com/v1beta", "gemini-3.8-flash"),
        "Groq (gratis)" => ("https://api.groq.com/openai/v1", "openai/gpt-oss-120b"),
        "OpenRouter (gratis)" => ("https://openrouter.ai/api/v1", "meta-llama/llama-3.3-70b-instruct:free"),
        "Ollama Cloud"  => ("https://ollama.com/v1", "gemma4:31b-cloud"),
        "OpenAI" => ("https://api.openai.com/v1", "gpt-4o-mini"),
        "Claude" => ("https://api.anthropic.com/v1", "claude-3-5-haiku-latest"),
        "Grok (xAI)" => ("https://api.x.ai/v1", "grok-2-latest"),
        _ => ("http://localhost:11434/v1", "qwen2.5-coder:1.5b"), // Ollama Lokal (1.5b ringan & kompatibel)
    };
}

public abstract class HttpProvider : IAiProvider
{
    protected readonly AiSettings S;
    /// <summary>
    /// This static client is shared by all providers, and the 10-minute timeout applies to each
    /// request; cancelling ct can end a call sooner.
    /// </summary>
    static protected readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    public abstract Task<string> AskAsync(string system, string user, CancellationToken ct = default);
    // URL/model wajib COCOK provider. Provider cloud → JANGAN pakai localhost
    static bool IsCloud(string p) => p.StartsWith("Gemini") || p.StartsWith("Groq") || p.StartsWith("OpenRouter")
        || p.StartsWith("Ollama Cloud") || p == "OpenAI" || p.StartsWith("Claude") || p.StartsWith("Grok");
    protected string Url
    {
        get
        {
            var u = (S.BaseUrl ?? "").Trim();
            if (u != "")
            {
                // base URL lokal/salah utk cloud → pakai default
                if (IsCloud(S.Provider) && (u.StartsWith("http://localhost") || u.StartsWith("http://127."))) u = "";
                // URL API cloud di Ollama lokal → pakai default
                else if (S.Provider == "Ollama lokal" && u.Contains("api.")) u = "";
            }
            return (u == "" ? AiSettings.Defaults(S.Provider).Base : u).TrimEnd('/');
        }
    }
    protected string Model
    {
        get
        {
            var m = (S.Model ?? "").Trim();
            var def = AiSettings.Defaults(S.Provider).Model;
            // A model name that does not fit the provider falls back to the default. For example,
            // Gemini with "gpt-4o-mini" gets the Gemini default. Providers with no rule below,
            // such as "Grok (xAI)", keep any non-empty model.
            if (m == "") return def;
            // model milik provider lain (mis. gpt-4o-mini dipakai Gemini) → pakai default
            if (S.Provider.StartsWith("Gemini") && !m.StartsWith("gemini", StringComparison.OrdinalIgnoreCase)) return def;
            if (S.Provider == "Groq (gratis)" && (m.Contains("/") || m.StartsWith("gemini") || m.StartsWith("qwen"))) return def;
            if (S.Provider == "OpenRouter (gratis)" && !m.Contains("/")) return def;
            if (S.Provider == "Ollama Cloud" && !m.Contains("cloud")) return def;       // butuh akun ollama.com
            if (S.Provider == "Ollama lokal" && (m.StartsWith("gpt") || m.StartsWith("gemini") || m.StartsWith("claude") || m.Contains("/"))) return def;
            if (S.Provider == "OpenAI" && !m.StartsWith("gpt") && !m.StartsWith("o")) return def;
            if (S.Provider.StartsWith("Claude") && !m.StartsWith("claude")) return def;
            return m;
        }
    }
    protected async Task<JsonNode?> Post(HttpRequestMessage req, object body, CancellationToken ct)
    {
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var res = await Http.SendAsync(req, ct);
        // The body is read before the status check, so the exception text includes the server's
        // error message. JsonNode.Parse throws on a body that is not JSON.
        var s = await res.Content.ReadAsStringAsync(ct);   // baca body (berisi pesan error jelas)
        if (!res.IsSuccessStatusCode)
            throw new Exception($"HTTP {(int)res.StatusCode}: {s}");
        return JsonNode.Parse(s);
    }
    protected HttpProvider(AiSettings s) { S = s; }

    /// <summary>
    /// Only names starting with "Gemini" or "Claude" get their own shape. Every other entry,
    /// including both Ollama options, takes the chat/completions format.
    /// </summary>
    public static IAiProvider Create(AiSettings s) => s.Provider.StartsWith("Gemini") ? new GeminiProvider(s)
        : s.Provider.StartsWith("Claude") ? new ClaudeProvider(s) : new OpenAiCompatProvider(s);
}

/// <summary>OpenAI-compatible: Ollama Cloud, Ollama Lokal, OpenAI, Groq, dll.</summary>
public class OpenAiCompatProvider : HttpProvider
{
    public OpenAiCompatProvider(AiSettings s) : base(s) { }
    public override async Task<string> AskAsync(string system, string user, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Url + "/chat/completions");
        // With an empty key no Authorization header is sent, so a local server without a key still
        // gets a request.
        if (!string.IsNullOrEmpty(S.ApiKey))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", S.ApiKey);
        var json = await Post(req, new
        {
            model = Model,
            messages = new[] { new { role = "system", content = system }, new { role = "user", content = user } },
        }, ct);
        // If any step of the reply path is missing, the result is "" rather than an exception.
        return json?["choices"]?[0]?["message"]?["content"]?.ToString() ?? "";
    }
}

/// <summary>Google Gemini (gratis, generativelanguage API).</summary>
public class GeminiProvider : HttpProvider
{
    public GeminiProvider(AiSettings s) : base(s) { }
    public override async Task<string> AskAsync(string system, string user, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Url + "/models/" + Model + ":generateContent");
        req.Headers.Add("x-goog-api-key", S.ApiKey);
        var json = await Post(req, new
        {
            system_instruction = new { parts = new[] { new { text = system } } },
            contents = new[] { new { role = "user", parts = new[] { new { text = user } } } },
        }, ct);
        return json?["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString() ?? "";
    }
}

/// <summary>Anthropic Claude (Messages API).</summary>
public class ClaudeProvider : HttpProvider
{
    public ClaudeProvider(AiSettings s) : base(s) { }
    public override async Task<string> AskAsync(string system, string user, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Url + "/messages");
        req.Headers.Add("x-api-key", S.ApiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");
        // Claude takes the system prompt as a top-level field rather than a message, and
        // max_tokens caps the reply length.
        var json = await Post(req, new
        {
            model = Model, max_tokens = 1500, system = system,
            messages = new[] { new { role = "user", content = user } },
        }, ct);
        return json?["content"]?[0]?["text"]?.ToString() ?? "";
    }
}
