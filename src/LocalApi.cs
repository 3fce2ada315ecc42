/*
 * Serves a local HTTP JSON API over HttpListener. Start tries each candidate port, and for each
 * port one or two URL prefixes, until one binds. It then records the bound port in Db and in a
 * file, and starts Loop, which hands each incoming request to Handle on its own task. Handle
 * routes by HTTP method and trimmed path, and every route except /health must pass the token
 * check. Start, the routes and Authorized all read the Db settings "apitoken" and "api_bind". The
 * static Port and LastError are shared between Start and callers that report the API state.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObriTro
{
    public class LocalApi
    {
        /// <summary>
        /// The active listener. It is null before Start, after Stop and after a Start where no
        /// prefix bound; Running reads its IsListening.
        /// </summary>
        private HttpListener? _l;
        /// <summary>
        /// File name, written under Db.Dir by Umumkan, that holds the bound URL for other programs
        /// to read.
        /// </summary>
        public const string NamaBerkasPort = "sbr-api-port.txt";
        public const string KunciPort = "sbr_api_port";

        /// <summary>
        /// Tried in this order, and the first port that binds wins. The first and last entries also
        /// give the range quoted in Start's error messages.
        /// </summary>
        public static readonly int[] PortCandidate = { 8096, 8097, 8098, 8099, 8100, 8101, 8102, 8103 };
        /// <summary>
        /// Start overwrites this with each port as it tries it and resets it to the first candidate
        /// when nothing binds, so it only names a bound port once Running is true.
        /// </summary>
        public static int Port { get; private set; } = PortCandidate[0];
        /// <summary>
        /// Start sets this to empty after a successful bind and to a diagnostic message when no
        /// port could be bound.
        /// </summary>
        public static string LastError = "";

        public bool Running => _l?.IsListening ?? false;

        /// <summary>
        /// Always the localhost form, even when the listener is bound to a wildcard prefix;
        /// BoundPrefix gives the registered prefix.
        /// </summary>
        public static string Prefix => "http://localhost:" + Port + "/";

        public string BoundPrefix
        {
            get
            {
                // When _l is null the lifted comparison is false, so the computed localhost prefix
                // is returned instead.
                if (!(_l?.Prefixes.Count > 0))
                    return Prefix;
                return _l!.Prefixes.First();
            }
        }

        public void Start()
        {
            // Calling Start while already listening does nothing, so a second listener and loop
            // are never created.
            if (Running)
                return;

            // LAN binding needs both api_bind set to "lan" and a non-empty token; with an empty
            // token the API stays on localhost only.
            bool lanMode = Db.Get("api_bind") == "lan";
            string token = Db.Get("apitoken");
            var failures = new List<string>();

            foreach (int port in PortCandidate)
            {
                Port = port;
                string[] prefixes = lanMode && token != ""
                    ? new[] { "http://+:" + port + "/", "http://localhost:" + port + "/" }
                    : new[] { "http://localhost:" + port + "/" };

                foreach (string prefix in prefixes)
                {
                    // A new listener is made for every attempt because a failed one is closed
                    // below.
                    var listener = new HttpListener();
                    try
                    {
                        listener.Prefixes.Add(prefix);
                        listener.Start();
                        // _l must be set before Loop starts, because Loop keeps running only while
                        // Running reads true from this field.
                        _l = listener;
                        LastError = "";
                        Umumkan(port, prefix);
                        Task.Run(() => Loop());
                        return;
                    }
                    catch (Exception ex)
                    {
                        // The failed listener is released, and any error from closing it is
                        // ignored so the next prefix can still be tried.
                        try { listener.Close(); } catch { }
                        // Entries take the form "prefix = message", and the checks below classify
                        // failures by searching this text.
                        failures.Add(prefix + " = " + ex.Message);
                    }
                }
            }

            _l = null;
            Port = PortCandidate[0];
            // The count check keeps an empty list from counting as all denied, since TrueForAll is
            // true on an empty list.
            bool allDenied = failures.Count > 0 && failures.TrueForAll(IsAccessDenied);
            // Counts access-denied failures whose text mentions localhost, which picks between the
            // two access-denied messages below.
            int localhostDenied = failures.Count(s => IsAccessDenied(s) && s.Contains("localhost"));
            string first = PortCandidate[0].ToString();
            string last = PortCandidate[PortCandidate.Length - 1].ToString();

            string message;
            // When every failure is access-denied, the message is about URL reservations.
            // Otherwise the ports are reported as in use, quoting the first failure.
            if (allDenied)
            {
                if (localhostDenied <= 0)
                    message = "urlacl " + first + "-" + last
                        + " belum dipasang — jalankan sebagai admin: netsh http add urlacl url=http://+:"
                        + first + "/ user=Everyone";
                else
                    message = "http.sys menolak localhost di " + first + "-" + last
                        + " karena portnya punya reservasi http://+:port/ — reservasi itu justru yang membuat mode LAN boleh bind tanpa admin, jadi JANGAN dihapus kalau bengkel butuh akses AI dari PC lain; aktifkan mode LAN (token API terisi di PENGATURAN), atau kalau PC ini memang hanya butuh localhost minta admin menghapus satu: netsh http delete urlacl url=http://+:"
                        + first + "/";
            }
            else
            {
                message = "semua port " + first + "-" + last + " terpakai ("
                    + (failures.Count > 0 ? failures[0] : "tidak ada yang dicoba") + ")";
            }
            LastError = message;
        }

        /// <summary>
        /// Case-insensitive substring match on the whole failure text, which holds both the prefix
        /// and the exception message.
        /// </summary>
        private static bool IsAccessDenied(string s)
        {
            return s.Contains("denied", StringComparison.OrdinalIgnoreCase);
        }

        private static void Umumkan(int port, string prefix)
        {
            Db.Set(KunciPort, port.ToString());
            string url = prefix.Replace("://+:", "://localhost:");
            try
            {
                File.WriteAllText(Path.Combine(Db.Dir, NamaBerkasPort), url + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Errors from stopping or closing are swallowed, and _l is cleared regardless, so Running
        /// reads false afterwards.
        /// </summary>
        public void Stop()
        {
            try
            {
                _l?.Stop();
                _l?.Close();
            }
            catch
            {
            }
            _l = null;
        }

        /// <summary>
        /// Each request is started on its own task and not awaited, so a slow request does not hold
        /// up accepting the next one. The loop ends when Running turns false or when the pending
        /// accept throws.
        /// </summary>
        private async Task Loop()
        {
            while (Running)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await _l!.GetContextAsync();
                }
                catch
                {
                    break;
                }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        /// <summary>
        /// The token is read from Db on every request, so changing it takes effect at once. An
        /// empty token lets every request through; otherwise the X-Atlas-Key header must match it
        /// exactly.
        /// </summary>
        private static bool Authorized(HttpListenerContext ctx)
        {
            string token = Db.Get("apitoken");
            return token == "" || ctx.Request.Headers["X-Atlas-Key"] == token;
        }

        private static async Task Handle(HttpListenerContext ctx)
        {
            // Every branch sets body and status, which are then written as JSON at the end; only
            // /docfile returns early.
            int status = 200;
            object body;
            try
            {
                // Trailing slashes are removed so "/docs/" matches "/docs". The root "/" becomes
                // an empty path and ends in the 404 branch.
                string path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
                var query = ctx.Request.QueryString;
                string method = ctx.Request.HttpMethod;

                // Handled before the token check, so a client without the token can still find the
                // port and confirm the API is up.
                if (method == "GET" && path == "/health")
                {
                    body = new { status = "ok", server = "ORBIT SERVER", app = "SCHEMATIC BOARDVIEW READER BY ORBIT WORKS", port = Port };
                }
                else if (!Authorized(ctx))
                {
                    status = 401;
                    body = new { error = "unauthorized" };
                }
                else if (method == "GET" && path == "/docs")
                {
                    body = new { docs = Db.Docs(query["type"]).Select(d => new { d.Id, d.Name, d.Type, d.Part, d.Pages }) };
                }
                else if (method == "GET" && path == "/search")
                {
                    // n falls back to 10 when missing or not a number. A missing q searches with
                    // an empty string.
                    int n = int.TryParse(query["n"], out int parsed) ? parsed : 10;
                    body = new { hits = Db.Search(query["q"] ?? "", n, 0L).Select(h => new { h.DocId, h.Doc, h.Type, h.Page, h.Snippet }) };
                }
                else if (method == "GET" && path == "/cases")
                {
                    body = new { cases = Db.ListCases(query["f"]).Select(k => new { k.Id, k.Device, k.Symptom, k.Measurement, k.Solution }) };
                }
                else if (method == "GET" && path == "/page")
                {
                    // Values that fail to parse leave 0. An unknown document gives an empty name
                    // and type, while the page text is still looked up.
                    long.TryParse(query["doc"], out long docId);
                    int.TryParse(query["n"], out int page);
                    var doc = Db.GetDoc(docId);
                    body = new { doc = doc?.Name ?? "", type = doc?.Type ?? "", page, text = Db.PageText(docId, page) };
                }
                else if (method == "GET" && path == "/docfile")
                {
                    // Streams the raw file and returns, skipping the JSON writer. Double quotes
                    // are stripped from the name so the Content-Disposition header stays
                    // well-formed.
                    long.TryParse(query["id"], out long fileId);
                    var doc = Db.GetDoc(fileId);
                    if (doc == null || !File.Exists(doc.Path))
                    {
                        status = 404;
                        body = new { error = "file tidak ada" };
                    }
                    else
                    {
                        ctx.Response.ContentType = "application/octet-stream";
                        ctx.Response.Headers["Content-Disposition"] = "attachment; filename=\"" + doc.Name.Replace("\"", "") + "\"";
                        using (var stream = File.OpenRead(doc.Path))
                        {
                            await stream.CopyToAsync(ctx.Response.OutputStream);
                            ctx.Response.Close();
                        }
                        return;
                    }
                }
                else if (method == "GET" && path == "/trace")
                {
                    // The part name is trimmed, and an empty name is rejected with 400 before any
                    // lookup.
                    string comp = (ctx.Request.QueryString["part"] ?? "").Trim();
                    string? docParam = ctx.Request.QueryString["doc"];
                    if (comp.Length == 0)
                    {
                        status = 400;
                        body = new { error = "param part wajib" };
                    }
                    else
                    {
                        // A missing or unparsable doc leaves 0, which falls back to the first
                        // document holding the part. FirstOrDefault gives 0 when none does, which
                        // leads to the 404 below.
                        long docId = 0L;
                        if (!string.IsNullOrEmpty(docParam))
                            long.TryParse(docParam, out docId);
                        if (docId == 0L)
                            docId = Db.DocsWithComp(comp).FirstOrDefault();

                        if (docId == 0L)
                        {
                            status = 404;
                            body = new { error = "komponen tidak ada di pustaka" };
                        }
                        else
                        {
                            var info = Db.GetComp(docId, comp);
                            var doc = Db.GetDoc(docId);
                            // For each net of the part, lists up to 14 other parts on that net,
                            // leaving out the part itself case-insensitively. Each listed part
                            // carries its value and up to 6 of its other nets. Take is applied
                            // after Where, so the excluded part does not use up a slot.
                            var nets = Db.NetsOfPart(docId, comp).Select(nn => new
                            {
                                net = nn.Net,
                                pin = nn.Pin,
                                connected = Db.PartsOnNet(docId, nn.Net)
                                    .Where(x => !string.Equals(x.Comp, comp, StringComparison.OrdinalIgnoreCase))
                                    .Select(x => new
                                    {
                                        part = x.Comp,
                                        pin = x.Pin,
                                        value = Db.GetComp(docId, x.Comp)?.Val ?? "",
                                        nets = Db.NetsOfPart(docId, x.Comp).Where(y => y.Net != nn.Net).Select(y => y.Net).Take(6).ToList()
                                    })
                                    .Take(14)
                                    .ToList()
                            }).ToList();
                            body = new
                            {
                                doc = doc?.Name,
                                docId,
                                part = comp,
                                info = info == null ? null : new { info.Val, info.DType, info.Pkg, info.Layer },
                                nets
                            };
                        }
                    }
                }
                else if (method == "POST" && path == "/ask")
                {
                    // Reads question, context and doc_id from the JSON body. A non-empty context
                    // is appended to the question under its own heading, and a non-numeric doc_id
                    // becomes 0. A body that is not valid JSON throws and ends as a 500.
                    using (var reader = new StreamReader(ctx.Request.InputStream))
                    {
                        var json = JsonNode.Parse(await reader.ReadToEndAsync());
                        string question = json?["question"]?.ToString() ?? "";
                        string context = json?["context"]?.ToString() ?? "";
                        long.TryParse(json?["doc_id"]?.ToString() ?? "0", out long docId);
                        if (context != "")
                            question = question + "\n\nKONTEKS PENGUKURAN:\n" + context;
                        var (answer, hits) = await Rag.AskAsync(question, default, docId);
                        body = new { answer, sources = hits.Select(s => new { s.Doc, s.Type, s.Page }) };
                    }
                }
                else if (method == "GET" && path == "/ai/status")
                {
                    // Reports the saved provider and model along with AiAccess tier, hardware id
                    // and remaining access. offline is true when the provider name starts with
                    // "Offline".
                    var settings = AiSettings.Load();
                    body = new
                    {
                        provider = settings.Provider,
                        model = settings.Model,
                        offline = settings.Provider.StartsWith("Offline"),
                        tier = AiAccess.Tier,
                        hwid = AiAccess.Hwid(),
                        remaining = AiAccess.SisaAkses()
                    };
                }
                else if (method == "POST" && path == "/ai")
                {
                    using (var reader = new StreamReader(ctx.Request.InputStream))
                    {
                        var json = JsonNode.Parse(await reader.ReadToEndAsync());
                        string question = json?["question"]?.ToString() ?? "";
                        string? system = json?["system"]?.ToString();
                        string mode = json?["mode"]?.ToString() ?? "chat";
                        // A blank or missing system prompt is replaced by one of two built-in
                        // prompts, chosen by mode; any mode other than "coding" gets the general
                        // one.
                        if (string.IsNullOrWhiteSpace(system))
                            system = mode == "coding"
                                ? "You are ORBIT AI, an expert programmer. Answer coding questions with working code, concise explanations, and practical fixes. Use Indonesian unless asked otherwise."
                                : "You are ORBIT AI — a coding assistant and electronics repair analyst (schematic/datasheet/boardview). Answer concisely in Indonesian unless asked otherwise.";

                        var settings = AiSettings.Load();
                        // The access check comes before the provider check, so a PC that is not
                        // activated gets 403 even when the provider is offline.
                        if (!AiAccess.Boleh("api-ai"))
                        {
                            status = 403;
                            body = new { error = "AI MODULAR belum diaktifkan di PC ini — " + AiAccess.Alasan };
                        }
                        else if (settings.Provider.StartsWith("Offline"))
                        {
                            status = 503;
                            body = new { error = "Provider AI Offline — pilih provider di PENGATURAN" };
                        }
                        else
                        {
                            string answer = await HttpProvider.Create(settings).AskAsync(system, question, default);
                            body = new { answer, provider = settings.Provider };
                        }
                    }
                }
                else
                {
                    status = 404;
                    body = new { error = "not found" };
                }
            }
            catch (Exception ex)
            {
                // Joins the whole exception chain. For example, an outer "A" with inner "B" gives
                // "A | B".
                string message = ex.Message;
                for (Exception? inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    message = message + " | " + inner.Message;
                status = 500;
                body = new { error = message };
            }

            // Serialising as object makes the serializer write the properties of the runtime
            // anonymous type.
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize<object>(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }
}
