using System.Text;
using System.Text.RegularExpressions;

namespace ObriTro;

public static class Rag   // tanya dokumen + AI cloud (Gemini/OpenAI/Claude/Grok) atau Ollama lokal
{
    const string System =
        "You are ATLAS, a smartphone & laptop repair technician assistant. Answer in ENGLISH only. " +
        "STRICT RULES:\n" +
        "1. Answer ONLY from the given context — never invent functions, values, or nets.\n" +
        "2. For boardview context (a netlist): report the net name, pads/pins, and components sharing that net. If the netlist does not state a component's function, say 'function must be checked on the schematic' — do not guess.\n" +
        "3. If the context lacks the answer, say 'not in the library' — do not guess.\n" +
        "4. Always cite sources (document name + page).";

    /// <summary>
    /// Answers are cached by question. A cache hit returns at once with no search and no model
    /// call.
    /// </summary>
    public static async Task<(string Answer, List<Hit> Sources)> AskAsync(string q, CancellationToken ct = default, long docId = 0)
    {
        // Jawaban terhitung (hasil pencarian teks) sudah tentu — cukup SATU kali, tanya ulang pakai yg tersimpan
        var set = AiSettings.Load();
        var jw = Db.LoadAnswer(Key(q, docId, set));
        if (jw != null) return (jw.En, jw.Src);
        var hits = Db.Search(q, 4, docId);
        var sb = new StringBuilder();
        // Bukti NETLIST TERUKUR (boardview): daftar net utk komponen yg ditanya → fakta, bukan tebakan
        foreach (var c in Regex.Matches(q, @"\b(?:R|C|L|U|Q|D|J|P|K|X|Y|Z|N|F|FL|FU|TP|PL|PC|PU|PR|CH|VR|RT|TH|BT|MIPI|SW)\d{1,6}\b").Select(m => m.Value).Distinct().Take(3))
            foreach (var did in (docId > 0 ? new[] { docId } : Db.DocsWithComp(c).Take(1)))
            {
                var trace = Db.TraceText(did, c);
                if (trace != null) sb.AppendLine("DATA NETLIST TERUKUR (fakta dari boardview — gunakan ini untuk daftar koneksi):\n" + trace);
            }
        sb.AppendLine("KONTEKS SCHEMATIC:\n");            // pelabelan netral — jangan umumkan sumbernya ke AI/UI
        foreach (var h in hits)
        {
            var snip = h.Snippet ?? "";
            // Each snippet is capped at 900 characters to keep the prompt small.
            if (snip.Length > 900) snip = snip[..900] + " ...";  // konteks ringkas (hemat token)
            sb.AppendLine($"[{h.Type} {h.Doc} hal {h.Page}] {snip}");
        }
        // Belajar dari kasus nyata (pengalaman pakar) yg relevan
        sb.AppendLine("\nKASUS SERVIS TERKAIT:");
        // Only words longer than three characters are used to look up past cases, at most three
        // words with three cases each.
        foreach (var w in q.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 3).Take(3))
            foreach (var k in Db.ListCases(w).Take(3))
                sb.AppendLine($"- {k.Device}: {k.Symptom} | ukur: {k.Measurement} | solusi: {k.Solution}");
        sb.AppendLine("\nQUESTION: " + q + "\n(Reply in English only — no Indonesian.)");

        // Tanpa akses AI → offline (fakta netlist), jangan panggil API sama sekali.
        string answer; bool simpan = true;
        // Without access or with the offline provider, no request is sent and the answer is built
        // from the gathered context.
        if (!AiAccess.Boleh("tanya") || set.Provider == "Offline (tanpa AI)") answer = OfflineAnswer(sb);
        else
        {
            try
            {
                answer = (await HttpProvider.Create(set).AskAsync(System, sb.ToString(), ct)).Trim();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A failed model call still returns offline facts, but it is not cached, so the
                // same question retries the model next time. Cancellation is not caught here and
                // propagates.
                answer = $"(AI {set.Provider} gagal: {e.Message})\r\n\r\n" + OfflineAnswer(sb); simpan = false;
            }
        }
        if (simpan) Db.SaveAnswer(Key(q, docId, set), answer, hits);
        return (answer, hits);
    }
    /// <summary>
    /// The key includes the document and whether a model is asked at all, so offline answers
    /// (locked, or the offline provider) and model answers, and per-document answers, never share
    /// a cache entry.
    /// </summary>
    static string Key(string q, long docId, AiSettings set) =>
        q + (docId > 0 ? "|d" + docId : "") + (AiAccess.Boleh("tanya") && set.Provider != "Offline (tanpa AI)" ? "" : "|kunci");
    static string OfflineAnswer(StringBuilder sb)   // mode offline: tampilkan fakta terukur + snippet (tanpa AI)
    {
        var t = "[MODE OFFLINE - jawaban dari netlist + teks dokumen lokal, tanpa AI]\r\n\r\n"
              + sb.ToString().Replace("DATA NETLIST TERUKUR (fakta dari boardview — gunakan ini untuk daftar koneksi):", "NETLIST BOARDVIEW (fakta koneksi terukur):")
                  .Replace("KONTEKS SCHEMATIC:", "MATCH DI DOKUMEN:").Replace("KASUS SERVIS TERKAIT:", "KASUS SERVIS TERKAIT:");
        var ix = t.LastIndexOf("QUESTION:");
        // Everything from the question prompt onward is cut off, so the offline text shows only
        // the facts.
        return ix > 0 ? t[..ix].TrimEnd() : t;
    }
}
