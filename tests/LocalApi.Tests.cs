/*
 * Imports one PDF and one boardview into the shared library, starts a LocalApi and calls its
 * endpoints with HttpClient, checking status codes and JSON fields. The API is always stopped in
 * finally, and the token setting is cleared again after the check that needs it.
 */
using System.Text.Json.Nodes;

namespace ObriTro.Tests;

public class LocalApiTests
{
    public LocalApiTests() => TestEnv.Init();

    [Fact]
    public async Task Endpoints_AnswerFromLibrary()
    {
        var dir = TestEnv.NewDir("api");
        var pdf = Db.ImportFile(TestEnv.MakePdf(Path.Combine(dir, "api.pdf"), "U5 VCC_3V3 R12", "PQ27 APIWORD_9"), "AUTO", "");
        var bv = Db.ImportFile(TestEnv.MakeBrdout(Path.Combine(dir, "api.brd"), ("U5", ["VCC_3V3"]), ("R12", ["VCC_3V3"])), "AUTO", "");
        var api = new LocalApi();
        api.Start();
        try
        {
            // LastError becomes the failure message if the listener did not start.
            Assert.True(api.Running, LocalApi.LastError);
            // A "+" in an HttpListener prefix is a wildcard host, so it is swapped for localhost
            // to make a real address.
            using var h = new HttpClient { BaseAddress = new Uri(api.BoundPrefix.Replace("+", "localhost")) };
            async Task<(int, JsonNode)> Get(string u) { var r = await h.GetAsync(u); return ((int)r.StatusCode, JsonNode.Parse(await r.Content.ReadAsStringAsync())!); }
            async Task<(int, JsonNode)> Post(string u, string q)
            { var r = await h.PostAsync(u, new StringContent("{\"question\":\"" + q + "\"}")); return ((int)r.StatusCode, JsonNode.Parse(await r.Content.ReadAsStringAsync())!); }

            Assert.Equal("ok", (await Get("health")).Item2["status"]!.ToString());
            Assert.Contains("api.pdf", (await Get("docs")).Item2.ToJsonString());
            Assert.DoesNotContain("api.pdf", (await Get("docs?type=BOARDVIEW")).Item2.ToJsonString());
            var hits = (await Get("search?q=APIWORD_9")).Item2["hits"]!.AsArray();
            // APIWORD_9 is only on page 2 of the PDF, so the first hit points there.
            Assert.Equal((pdf, 2), ((long)hits[0]!["DocId"]!, (int)hits[0]!["Page"]!));
            Assert.Contains("PQ27", (await Get($"page?doc={pdf}&n=2")).Item2["text"]!.ToString());
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "api.pdf")), await h.GetByteArrayAsync($"docfile?id={pdf}"));
            var tr = (await Get($"trace?part=U5&doc={bv}")).Item2;
            Assert.Equal("R12", tr["nets"]![0]!["connected"]![0]!["part"]!.ToString());
            Assert.Equal(tr["nets"]!.ToJsonString(), (await Get($"trace?part=u5&doc={bv}")).Item2["nets"]!.ToJsonString());   // huruf kecil: U5 tak terhubung ke dirinya
            // Missing part and doc give 400.
            Assert.Equal(400, (await Get("trace")).Item1);
            Assert.Equal(200, (await Get("cases")).Item1);
            Assert.Contains("MODE OFFLINE", (await Post("ask", "APIWORD_9?")).Item2["answer"]!.ToString());
            Assert.Equal("UMUM", (await Get("ai/status")).Item2["tier"]!.ToString());
            // The AI endpoint answers 403 while the assistant is locked.
            Assert.Equal(403, (await Post("ai", "hi")).Item1);
            // With a token set, a request without it gets 401; the finally clears the token so
            // later tests still get through.
            Db.Set("apitoken", "x");
            try { Assert.Equal(401, (await Get("docs")).Item1); }
            finally { Db.Set("apitoken", ""); }
        }
        finally { api.Stop(); }
    }
}
