/*
 * Covers the TANYA and settings side: offline answers from an indexed boardview and a schematic,
 * per-provider keys in the settings panel, refused admin seat calls, updater and seat feeds read
 * from a folder named in updater.cfg, the model and base URL each chat provider uses, the answer
 * cache and the seat gate. Tests that write updater.cfg delete it in finally, so later tests see
 * no feed.
 */
using System.Net;

namespace ObriTro.Tests;

public class TanyaTests
{
    public TanyaTests() => TestEnv.Init();

    /// <summary>
    /// Written as DIR=folder beside the test binaries to point the updater and the seat sync at a
    /// feed folder.
    /// </summary>
    static string Cfg => Path.Combine(AppContext.BaseDirectory, "updater.cfg");

    static IEnumerable<T> All<T>(Control c) where T : Control =>
        c.Controls.Cast<Control>().SelectMany(x => (x is T t ? new[] { t } : Array.Empty<T>()).Concat(All<T>(x)));

    [Fact]
    public async Task OfflineAnswerHoldsNetlistAndPageFacts()
    {
        var dir = TestEnv.NewDir("tanya-rag");
        var bv = TestEnv.MakeBrdout(Path.Combine(dir, "board.brd"), ("U7100", new[] { "PP3V3_TNY", "GND" }), ("C7101", new[] { "PP3V3_TNY", "GND" }));
        var pdf = TestEnv.MakePdf(Path.Combine(dir, "sch.pdf"), "cover", "U7100 LDO output PP3V3_TNY");
        var bid = Db.ImportFile(bv, "BOARDVIEW", "TANYA");
        // All tests share one library, so the boardview is indexed only when an earlier run has
        // not done it.
        if (!AsistenBrd.Indexed(bid)) AsistenBrd.Index(bid, bv);
        Db.ImportFile(pdf, "SCHEMATIC", "TANYA");

        var (ans, src) = await Rag.AskAsync("U7100 LDO output");

        Assert.Contains("MODE OFFLINE", ans);
        // The net name must appear before the document-match section, in the part built from the
        // netlist; page 2 of sch.pdf holds the words, page 1 only the cover text.
        Assert.Contains("PP3V3_TNY", ans[..ans.IndexOf("MATCH DI DOKUMEN")]);     // fakta netlist
        Assert.Contains(src, h => h.Doc == "sch.pdf" && h.Page == 2);                   // halaman yang memuat kata itu
    }

    [Fact]
    public void SettingsTabKeepsAKeyPerProvider() => TestEnv.Ui(() =>
    {
        using var f = new MainForm();
        var tabs = f.Controls.OfType<TabControl>().First();
        var tab = tabs.TabPages.Cast<TabPage>().First(p => p.Text == "PENGATURAN");
        f.Show(); tabs.SelectedTab = tab;    // PerformClick butuh tombol yang tampil
        var ai = All<GroupBox>(tab).First(g => g.Text.Contains("PROVIDER AI"));
        var prov = All<ComboBox>(ai).First();
        var (key, model) = (All<TextBox>(ai).ElementAt(0), All<TextBox>(ai).ElementAt(1));
        var simpan = All<Button>(ai).First(b => b.Text == "SIMPAN");

        var semula = AiSettings.Load();
        try
        {
            // After saving under two providers and switching back, the key box shows the key saved
            // for that provider, while the stored settings keep the last one saved.
            prov.SelectedItem = "Groq (gratis)"; key.Text = "kunci-groq"; simpan.PerformClick();
            prov.SelectedItem = "OpenAI"; key.Text = "kunci-openai"; model.Text = "gpt-4o"; simpan.PerformClick();
            prov.SelectedItem = "Groq (gratis)";

            Assert.Equal("kunci-groq", key.Text);
            var s = AiSettings.Load();
            Assert.Equal(("OpenAI", "kunci-openai", "gpt-4o"), (s.Provider, s.ApiKey, s.Model));
        }
        finally { semula.Save(); }   // pustaka bersama: provider cloud tak boleh tertinggal untuk tes lain
    });

    [Fact]
    public void AdminSeatCallsAreRefusedWithAReason()
    {
        // The empty key is refused with a reason about the admin key, and a delete with a guessed
        // key is refused too; no seat is stored and full access stays off.
        Assert.NotEqual("ok", AiAccess.Register("tanya-admin@example.com", "", "PENUH", "", ""));   // "" = Secret.AdminKey (internal)
        Assert.Contains("kunci admin", AiAccess.Alasan);
        Assert.NotEqual("ok", AiAccess.Delete("tanya-admin@example.com", "tebakan"));
        Assert.Null(Db.AiSeatGet("tanya-admin@example.com"));
        Assert.False(AiAccess.PenuhAktif);
    }

    [Theory]
    [InlineData("999.0.0", true)]
    [InlineData("0.0.1", false)]
    public async Task UpdaterOffersOnlyANewerVersion(string ver, bool ada)
    {
        var feed = TestEnv.NewDir("tanya-feed");
        File.WriteAllText(Path.Combine(feed, "version.txt"), ver);
        // The setup file is named after the running process plus -Setup.exe; that path is what the
        // updater offers as Sumber when the feed version is newer.
        var setup = Path.Combine(feed, System.Diagnostics.Process.GetCurrentProcess().ProcessName + "-Setup.exe");
        File.WriteAllText(setup, "x");
        File.WriteAllText(Cfg, "DIR=" + feed);
        try
        {
            var h = await Updater.CariAsync();
            Assert.Equal(ada, h.AdaPembaruan);
            Assert.Equal(ada ? setup : "", h.Sumber);
        }
        finally { File.Delete(Cfg); }
    }

    [Fact]
    public void ProgramVersionReadsAsAVersion()   // Updater: new Version(Application.ProductVersion.Split('-', '+')[0])
    {
        var v = typeof(MainForm).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .Cast<System.Reflection.AssemblyInformationalVersionAttribute>().Single().InformationalVersion;
        Assert.True(Version.TryParse(v.Split('-')[0], out _), v);
    }

    [Fact]
    public void SeatSyncAppliesAdminSeatsAndKeepsOthers()
    {
        var feed = TestEnv.NewDir("tanya-seats");
        // Seat made locally before the sync; the feed names it with PENUH, yet it keeps tier UMUM
        // and source LOKAL.
        Db.AiSeatSet("tanya-lokal@example.com", "", "UMUM", "", "milik PC", null);
        File.WriteAllText(Path.Combine(feed, AiSeats.Nama), """
            {"seat":[{"email":"tanya-feed@example.com","hwid":"SBR-0000-0000-0000-0000","tier":"PENUH","until":"2031-01-02"},
                     {"email":"tanya-lokal@example.com","tier":"PENUH"}]}
            """);
        File.WriteAllText(Cfg, "DIR=" + feed);
        try
        {
            var seats = AiAccess.FetchSeats()!;
            var s = Assert.Single(seats, x => x.Email == "tanya-feed@example.com");
            // Expires holds Unix seconds; read back as a date it must give the feed's until day.
            Assert.Equal("2031-01-02", DateTimeOffset.FromUnixTimeSeconds((long)s.Expires).ToString("yyyy-MM-dd"));   // seperti panel menampilkannya
            Assert.Equal("ADMIN", Db.AiSeatGet("tanya-feed@example.com")!.Source);
            Assert.Equal(("UMUM", "LOKAL"), (Db.AiSeatGet("tanya-lokal@example.com")!.Tier, Db.AiSeatGet("tanya-lokal@example.com")!.Source));
            Assert.False(AiAccess.PenuhAktif);
        }
        finally { File.Delete(Cfg); }
        File.Delete(Path.Combine(feed, AiSeats.Nama));
        Assert.Null(AiAccess.FetchSeats());
    }

    [Theory]
    [InlineData("Ollama lokal", "", "qwen2.5-coder:1.5b")]
    [InlineData("Ollama lokal", "gpt-4o-mini", "qwen2.5-coder:1.5b")]
    [InlineData("Ollama lokal", "llama3.2:3b", "llama3.2:3b")]
    public async Task ChatProviderSendsModelByItsRules(string provider, string model, string sent)
    {
        // Binds port 0 to get a free port, then releases it for HttpListener, which is given a
        // fixed prefix.
        var t = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
        using var l = new HttpListener(); l.Prefixes.Add($"http://localhost:{port}/"); l.Start();
        var ask = new OpenAiCompatProvider(new AiSettings { Provider = provider, Model = model, BaseUrl = $"http://localhost:{port}/v1/" }).AskAsync("s", "u");
        var ctx = await l.GetContextAsync();
        var body = System.Text.Json.Nodes.JsonNode.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd())!;
        var o = System.Text.Encoding.UTF8.GetBytes("""{"choices":[{"message":{"content":"ok"}}]}""");
        ctx.Response.OutputStream.Write(o, 0, o.Length); ctx.Response.Close();

        Assert.Equal("ok", await ask);
        Assert.Equal("/v1/chat/completions", ctx.Request.Url!.AbsolutePath);
        Assert.Equal(sent, (string?)body["model"]);
    }

    /// <summary>
    /// Exposes the protected Url an HttpProvider derives from its settings; AskAsync is stubbed
    /// since only the URL is read.
    /// </summary>
    class Probe(AiSettings s) : HttpProvider(s)
    {
        public string U => Url;
        public override Task<string> AskAsync(string system, string user, CancellationToken ct = default) => Task.FromResult("");
    }

    [Theory]
    [InlineData("Groq (gratis)", "http://localhost:9/v1", "https://api.groq.com/openai/v1")]
    [InlineData("OpenAI", "http://127.0.0.1:9/v1", "https://api.openai.com/v1")]
    [InlineData("Ollama lokal", "https://api.openai.com/v1", "http://localhost:11434/v1")]
    [InlineData("Ollama lokal", "", "http://localhost:11434/v1")]
    public void BaseUrlOfAnotherKindFallsBackToTheProviderDefault(string provider, string baseUrl, string url) =>
        Assert.Equal(url, new Probe(new AiSettings { Provider = provider, BaseUrl = baseUrl }).U);

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public async Task LockedAskNeverReusesAnUnlockedAnswer(int withDoc)
    {
        var q = "tanya cache " + Guid.NewGuid().ToString("N");
        long doc = withDoc * 424242;
        // An answer cached under the question, plus "|d" and the doc id when a doc is given; the
        // ask must not return it, and a second ask must repeat the first answer.
        Db.SaveAnswer(q + (doc > 0 ? "|d" + doc : ""), "JAWABAN AI TERBUKA", new List<Hit>());

        var (ans, _) = await Rag.AskAsync(q, default, doc);

        Assert.DoesNotContain("JAWABAN AI TERBUKA", ans);
        Assert.Equal(ans, (await Rag.AskAsync(q, default, doc)).Answer);
    }

    [Theory]
    [InlineData(null, "", "seat tidak ada")]
    [InlineData("UMUM", "", "tier UMUM")]
    [InlineData("PENUH", "2020-01-01", "berakhir 2020-01-01")]
    [InlineData("PENUH", "besok", "tidak terbaca")]
    public void GateRefusesSeatsThatDoNotHoldFullAccess(string? tier, string until, string alasan)
    {
        var seat = tier == null ? null : new AiSeat("x@example.com", "", tier, until, "", "");
        // Each refused seat gives a reason: no seat, a tier other than PENUH, an end date before
        // the day passed in, or one that does not parse.
        Assert.False(AiAccess.Berlaku(seat, "2026-06-01", out var a));
        Assert.Contains(alasan, a);
    }
}
