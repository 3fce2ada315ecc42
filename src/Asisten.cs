/*
 * Runs the logic behind the assistant window. It turns the open documents into a deduplicated
 * scope, searches PDFs and boardview netlists for an exact name, finds the first place a linkable
 * term occurs, and answers questions. Searches use the FTS page index to find candidate pages.
 * Exact-word counts are then confirmed from PDF word positions, or by a regex over the page text
 * when positions can't be read. Boardview documents are answered from the netlist tables instead
 * of pages. AskAsync first checks an answer cache keyed by question, sorted scope ids and whether
 * a model is asked. When AI is locked or the Offline provider is chosen, it returns the raw facts
 * gathered by Kumpul; otherwise it walks the stages from Tahap until one gives non-empty text, and
 * stores that answer under the same key.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ObriTro;

/// <summary>
/// Inti jendela ASISTEN: cakupan (kolom yang dibuka), SEARCH nama persis lintas berkas, tautan istilah,
/// dan tanya-jawab (data lokal mentah saat AI terkunci; cloud → Ollama lokal saat terbuka; cache).
/// </summary>
public static class Asisten
{
    /// <summary>Satu temuan SEARCH. Page ≤ 0 = kartu netlist (boardview); Occ = indeks kemunculan pertama, -1 = posisi tak terbaca.</summary>
    public record Temuan(long DocId, string Doc, string Type, int Page, int Hits, int Occ, string Info);
    /// <summary>Answer "" = semua tahap gagal (lihat Notes).</summary>
    public record Jawaban(string Answer, List<string> Notes, string Via, bool Cached, List<Hit> Hits);

    /// <summary>Istilah yang jadi tautan: komponen (U12, PQ27, R12), rail (+1.1V_HWPG, +3V_S5), net ber-garis-bawah (VCC_3V3).</summary>
    public static readonly Regex TautanPat = new(
        @"(?<![\w.+])(?:\+\d+(?:\.\d+)?V[A-Z0-9_]*|[A-Z][A-Z0-9]*_[A-Z0-9_]+|[A-Z]{1,4}\d{1,5}[A-Z]?)(?![\w+])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Via label for answers built from raw local data; cache hits also use it while AI is not
    /// allowed.
    /// </summary>
    const string LokalVia = "data lokal mentah (AI terkunci) — bukan karangan model";

    /// <summary>
    /// A null sequence gives an empty list, null entries are dropped, and duplicate ids keep only
    /// their first record in input order, so [A(1), B(2), A'(1)] becomes [A, B].
    /// </summary>
    public static IReadOnlyList<Db.DocRec> Scope(IEnumerable<Db.DocRec> docs) =>
        (docs ?? Enumerable.Empty<Db.DocRec>()).Where(d => d != null).GroupBy(d => d.Id).Select(g => g.First()).ToList();

    /// <summary>
    /// A document is treated as a boardview either by its stored type or by the CAD file test on
    /// its path, so a record with another type but a CAD path still takes the netlist branch; a
    /// null path is tested as empty.
    /// </summary>
    static bool IsBoard(Db.DocRec d) => d.Type == "BOARDVIEW" || BoardviewParser.IsCadFile(d.Path ?? "");

    /// <summary>Dokumen pertama di cakupan yang memuat istilah: PDF → halaman pertama (FTS), boardview → 0.</summary>
    public static (long DocId, int Page)? CariIstilah(string term, IReadOnlyList<Db.DocRec> docs)
    {
        if (string.IsNullOrWhiteSpace(term)) return null;
        foreach (var d in docs)
        {
            // Boardviews have no pages, so a netlist match returns page 0; a miss moves to the
            // next document without trying FTS.
            if (IsBoard(d)) { if (Netlist(d.Id, term) != null) return (d.Id, 0); continue; }
            // Only one FTS page is requested, and documents are tried in scope order, so the
            // earliest matching document in the scope wins.
            var p = Db.PagesWithFts(d.Id, term, 1);
            if (p.Count > 0) return (d.Id, p[0].Page);
        }
        return null;
    }

    /// <summary>SEARCH: kemunculan NAMA PERSIS per halaman (PDF) dan di netlist (boardview); tanpa AI.</summary>
    public static List<Temuan> CariSemua(string term, IReadOnlyList<Db.DocRec> docs, int max)
    {
        var res = new List<Temuan>();
        term = (term ?? "").Trim();
        // A null or blank term returns an empty list without touching the database.
        if (term == "") return res;
        foreach (var d in docs)
        {
            // max limits the number of Temuan cards, not the number of hits; it is checked before
            // each document.
            if (res.Count >= max) break;
            if (IsBoard(d))
            {
                var n = Netlist(d.Id, term);
                // A boardview gives at most one card, with page 0, Hits 1, Occ -1 and the netlist
                // summary as Info.
                if (n != null) res.Add(new Temuan(d.Id, d.Name, d.Type, 0, 1, -1, n));
                continue;
            }
            // The FTS limit is the room left when the document starts, e.g. max 50 with 12 cards
            // already found asks for at most 38 pages.
            foreach (var (page, text) in Db.PagesWithFts(d.Id, term, max - res.Count))
            {
                // Hitung seperti ShowMatchPicker: kata persis (tanpa beda huruf besar), satu per posisi.
                int cnt = 0;
                try
                {
                    // Words are compared ignoring case and deduplicated by position rounded to two
                    // decimals, so the same word reported twice at one spot counts once; a missing
                    // file or any read error leaves cnt at 0.
                    if (File.Exists(d.Path))
                        cnt = PdfTextMap.Words(d.Path, page, 1, 1)
                            .Where(w => string.Equals(w.text, term, StringComparison.OrdinalIgnoreCase))
                            .Select(w => Math.Round(w.r.X, 2) + "," + Math.Round(w.r.Y, 2)).Distinct().Count();
                }
                catch { }
                // Occ is 0 only when word positions were read; the text fallback below has no
                // position to point at, so it keeps -1.
                var occ = cnt > 0 ? 0 : -1;
                if (cnt == 0) cnt = HitungTeks(text, term);   // posisi kata tak terbaca (OCR, istilah berspasi)
                // FTS can match a page where the term is only part of a longer token, and such
                // pages give no card.
                if (cnt == 0) continue;                       // FTS cocok sebagian, bukan nama persis
                res.Add(new Temuan(d.Id, d.Name, d.Type, page, cnt, occ, Cuplik(text, term)));
            }
        }
        return res;
    }

    /// <summary>Kemunculan utuh (bukan bagian kata lain) di teks halaman.</summary>
    static int HitungTeks(string text, string term) =>
        Regex.Matches(text ?? "", @"(?<![A-Za-z0-9_])" + Regex.Escape(term) + @"(?![A-Za-z0-9_])", RegexOptions.IgnoreCase).Count;

    /// <summary>
    /// Builds a one-line excerpt with lebar characters on each side of the first case-insensitive
    /// match, marking cut ends with an ellipsis. For example, with lebar 60 and a match at index
    /// 200, characters 140 up to 200 plus term length plus 60 are kept.
    /// </summary>
    static string Cuplik(string text, string term, int lebar = 60)
    {
        text = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        var i = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
        // With no match, the first lebar×2 characters (120 by default) are returned, followed by
        // an ellipsis if text was cut.
        if (i < 0) return text.Length > lebar * 2 ? text[..(lebar * 2)] + "…" : text;
        var a = Math.Max(0, i - lebar);
        var b = Math.Min(text.Length, i + term.Length + lebar);
        return (a > 0 ? "…" : "") + text[a..b] + (b < text.Length ? "…" : "");
    }

    /// <summary>Isi netlist untuk istilah: pin/net komponen, atau komponen di net; null kalau tak ada.</summary>
    static string? Netlist(long docId, string term)
    {
        // The term is tried first as a component name and only then as a net name, so a name that
        // is both is reported as a component.
        var pins = Db.NetsOfPart(docId, term);
        if (pins.Count > 0) return term + ": " + string.Join(" · ", pins.Select(p => "pin " + p.Pin + " → " + p.Net));
        var parts = Db.PartsOnNet(docId, term);
        // A net is shown with its pin count and every component.pin on it; null means neither
        // lookup found anything.
        return parts.Count > 0 ? "net " + term + " (" + parts.Count + " pin): " + string.Join(", ", parts.Select(p => p.Comp + "." + p.Pin)) : null;
    }

    /// <summary>Kalimat di atas kartu: jumlah kemunculan nama persis, berapa berkas, halaman per berkas.</summary>
    public static string Ringkasan(string term, List<Temuan> hasil, int nBerkas)
    {
        // nBerkas is the number of searched files supplied by the caller, not counted from hasil.
        if (hasil.Count == 0)
            return "\"" + term + "\" tidak ditemukan di " + nBerkas + " berkas yang dicari (nama persis).";
        var perDoc = hasil.GroupBy(x => x.DocId).ToList();
        // Each card adds at least one, so a card with Hits 0 still counts; boardview cards add
        // their Hits of 1.
        var sb = new StringBuilder("\"" + term + "\" (nama persis) muncul " + hasil.Sum(x => Math.Max(1, x.Hits))
            + " kali di " + perDoc.Count + " dari " + nBerkas + " berkas:");
        foreach (var g in perDoc)
        {
            // Pages are listed in ascending order with their counts; cards with page ≤ 0 are not
            // listed as pages but add a netlist boardview suffix for that document.
            var hal = g.Where(x => x.Page > 0).OrderBy(x => x.Page).Select(x => x.Page + " (" + Math.Max(1, x.Hits) + "×)").ToList();
            sb.Append("\r\n   • " + g.First().Doc + " — "
                + (hal.Count > 0 ? "halaman " + string.Join(", ", hal) : "")
                + (g.Any(x => x.Page <= 0) ? (hal.Count > 0 ? " · " : "") + "netlist boardview" : ""));
        }
        return sb.ToString();
    }

    /// <summary>
    /// System prompt sent with every model call: it limits answers to the supplied context and asks
    /// for document and page citations.
    /// </summary>
    const string Sistem =
        "Kamu asisten teknisi servis laptop/ponsel. Jawab dalam Bahasa Indonesia, ringkas.\n" +
        "ATURAN: 1. Jawab HANYA dari konteks — jangan mengarang fungsi, nilai, atau net.\n" +
        "2. Netlist boardview: sebut net, pin, dan komponen di net itu. Fungsi yang tidak tertulis: 'fungsi perlu dicek di skematik'.\n" +
        "3. Kalau konteks tidak memuat jawabannya, katakan 'tidak ada di berkas cakupan'.\n" +
        "4. Sebut sumber (nama dokumen + halaman). Tulis nama komponen/net persis seperti di konteks.";

    /// <summary>
    /// An empty scope, all stages failing, and user cancellation each end with Answer "" and the
    /// reason in Notes; cancellation also returns no hits.
    /// </summary>
    public static async Task<Jawaban> AskAsync(string q, IReadOnlyList<Db.DocRec> docs, List<(string peran, string isi)> hist, bool cloud, CancellationToken ct)
    {
        q = (q ?? "").Trim();
        var notes = new List<string>();
        if (docs.Count == 0) return new Jawaban("", ["cakupan kosong — buka skematik/datasheet/boardview dulu"], "", false, []);
        var boleh = AiAccess.Boleh(AiAccess.Asisten);
        var set = AiSettings.Load();
        // The key separates locked or Offline answers from model answers, so enabling AI later
        // does not return a cached raw-data reply.
        var key = Key(q, docs, boleh && set.Provider != "Offline (tanpa AI)");
        var jw = Db.LoadAnswer(key);
        // A cache hit skips gathering entirely; Via only reflects whether AI is allowed right now.
        if (jw != null) return new Jawaban(jw.En, notes, boleh ? "cache jawaban sebelumnya" : LokalVia, true, jw.Src);
        try
        {
            // Gathering does synchronous database and regex work, so it runs on the thread pool;
            // it checks the token between documents.
            var (fakta, hits) = await Task.Run(() => Kumpul(q, docs, ct), ct);
            if (!boleh || set.Provider == "Offline (tanpa AI)")
            {
                // An empty fact set is not cached, so the same question is looked up again next
                // time.
                if (fakta == "") return new Jawaban("Tidak ada data di cakupan (" + docs.Count + " berkas) yang memuat istilah pertanyaan ini."
                    + "\nTulis nama komponen/net persis, mis. U5, PQ27, VCC_3V3.", notes, LokalVia, false, hits);
                var ans = "[dijawab dari data lokal mentah — bukan karangan model]\n\n" + fakta.TrimEnd();
                var via = boleh ? "data lokal (provider Offline dipilih)" : LokalVia;
                Db.SaveAnswer(key, ans, hits);
                return new Jawaban(ans, notes, via, false, hits);
            }
            var user = Prompt(q, fakta, hist);
            foreach (var (s, batas) in Tahap(set, cloud))
            {
                // A user stop is checked before each stage, while a stage's timeout lives on a
                // linked source, so the timeout ends only that stage.
                ct.ThrowIfCancellationRequested();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A zero limit, used for local Ollama, sets no timeout.
                if (batas > TimeSpan.Zero) cts.CancelAfter(batas);
                try
                {
                    var a = (await HttpProvider.Create(s).AskAsync(Sistem, user, cts.Token)).Trim();
                    // Empty model output is noted and the next stage is tried, without caching
                    // anything.
                    if (a == "") { notes.Add(s.Provider + ": jawaban kosong"); continue; }
                    Db.SaveAnswer(key, a, hits);
                    return new Jawaban(a, notes, s.Provider + (s.Provider == "Ollama lokal" ? " (di PC ini)" : " (cloud)"), false, hits);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // This catch only runs when ct itself is not cancelled, so it marks a stage
                    // timeout rather than a user stop.
                    notes.Add(s.Provider + ": macet lebih dari " + (int)batas.TotalSeconds + " dtk — pindah ke tahap berikut");
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    notes.Add(s.Provider + " gagal: " + e.Message);
                }
            }
            // Every stage failed, but hits are still returned so the caller can show sources.
            return new Jawaban("", notes, "", false, hits);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            notes.Add("dihentikan (HENTIKAN)");
            // Hits are not returned after a user stop.
            return new Jawaban("", notes, "", false, []);
        }
    }

    /// <summary>Kunci cache: pertanyaan + id cakupan + apakah model ditanya (jawaban lokal — terkunci atau provider Offline — dan jawaban model tidak tercampur).</summary>
    static string Key(string q, IReadOnlyList<Db.DocRec> docs, bool boleh) =>
        "asisten|" + q + "|s" + string.Join(",", docs.Select(d => d.Id).OrderBy(x => x)) + (boleh ? "" : "|kunci");

    /// <summary>Urutan penyedia: cloud (kalau ☁ dicentang dan boleh; 90 dtk per penyedia) lalu Ollama lokal.</summary>
    static IEnumerable<(AiSettings S, TimeSpan Batas)> Tahap(AiSettings set, bool cloud)
    {
        // Cloud stages are added only when the caller asks for cloud and cloud access is allowed.
        if (cloud && AiAccess.Boleh(AiAccess.Cloud))
        {
            var awan = AiSettings.Providers.Where(p => p != "Offline (tanpa AI)" && p != "Ollama lokal");
            // Penyedia pilihan dulu, lalu yang lain yang kuncinya tersimpan.
            foreach (var p in awan.OrderBy(p => p == set.Provider ? 0 : 1))
            {
                // The selected provider uses the key from settings and any other provider uses its
                // stored key; providers without a key are skipped.
                var k = p == set.Provider ? set.ApiKey : AiSettings.KeyFor(p);
                if (k == "") continue;
                // Providers other than the selected one get an empty Model and BaseUrl, so their
                // own defaults apply.
                yield return (new AiSettings { Provider = p, ApiKey = k, Model = p == set.Provider ? set.Model : "", BaseUrl = p == set.Provider ? set.BaseUrl : "" }, TimeSpan.FromSeconds(90));
            }
        }
        // Local Ollama is always the final stage, keeping the user's settings if it is the
        // selected provider; the iterator is lazy, so stages after a success are never built.
        yield return (set.Provider == "Ollama lokal" ? set : new AiSettings { Provider = "Ollama lokal" }, TimeSpan.Zero);
    }

    /// <summary>
    /// Builds the user message: the gathered context, then up to the last six history turns with
    /// each turn cut to 600 characters, then the question.
    /// </summary>
    static string Prompt(string q, string fakta, List<(string peran, string isi)> hist)
    {
        var sb = new StringBuilder();
        sb.AppendLine("KONTEKS (berkas cakupan):");
        sb.AppendLine(fakta == "" ? "(tidak ada data yang cocok)" : fakta);
        // Skips all but the last six turns, e.g. ten turns skip the first four; a null history is
        // treated as empty.
        var lalu = (hist ?? []).Skip(Math.Max(0, (hist?.Count ?? 0) - 6)).ToList();
        if (lalu.Count > 0)
        {
            sb.AppendLine("\nPERCAKAPAN SEBELUMNYA:");
            foreach (var (peran, isi) in lalu)
                sb.AppendLine((peran == "user" ? "TEKNISI: " : "ASISTEN: ") + (isi.Length > 600 ? isi[..600] + " ..." : isi));
        }
        sb.AppendLine("\nPERTANYAAN: " + q);
        return sb.ToString();
    }

    /// <summary>Konteks dari cakupan saja (cara Rag): fakta netlist untuk istilah di pertanyaan + halaman yang memuatnya.</summary>
    static (string Fakta, List<Hit> Hits) Kumpul(string q, IReadOnlyList<Db.DocRec> docs, CancellationToken ct)
    {
        var hits = new List<Hit>();
        var sb = new StringBuilder();
        // Terms come from an upper-cased copy, so a lower-case "u5" becomes U5, plus all-caps
        // words of two or more characters from the original text; at most six distinct terms are
        // kept.
        var istilah = TautanPat.Matches(q.ToUpperInvariant()).Cast<Match>().Select(m => m.Value)   // "u5" diketik kecil juga
            .Concat(Regex.Matches(q, @"(?<![\w+])[A-Z][A-Z0-9]{1,}(?![\w+])").Cast<Match>().Select(m => m.Value))  // net tanpa angka, mis. VIN
            .Distinct().Take(6).ToList();
        // An optional pin in the question, such as "pin 3" or "pin #A12", narrows the component
        // lookup to that pin's net.
        var pin = Regex.Match(q, @"\bpin\s*#?\s*([A-Za-z]?\d+)", RegexOptions.IgnoreCase);
        foreach (var d in docs.Where(IsBoard))
        {
            ct.ThrowIfCancellationRequested();
            var bagian = new StringBuilder();
            foreach (var t in istilah)
            {
                var nets = Db.NetsOfPart(d.Id, t);
                if (nets.Count > 0)
                {
                    if (pin.Success)
                        foreach (var np in nets.Where(x => string.Equals(x.Pin, pin.Groups[1].Value, StringComparison.OrdinalIgnoreCase)))
                        {
                            // For the asked pin, up to twelve pins of other components on the same
                            // net are listed.
                            var lain = Db.PartsOnNet(d.Id, np.Net).Where(x => x.Comp != t).Select(x => x.Comp + " pin " + x.Pin).Take(12).ToList();
                            bagian.AppendLine(t + " pin " + np.Pin + " → net " + np.Net + (lain.Count > 0 ? " · juga di net ini: " + string.Join(", ", lain) : ""));
                        }
                    // A trace text from the database is preferred; without one, every pin-to-net
                    // pair of the part is listed.
                    bagian.AppendLine(Db.TraceText(d.Id, t) ?? string.Join("\n", nets.Select(x => t + " pin " + x.Pin + " → " + x.Net)));
                    hits.Add(new Hit(d.Id, d.Name, d.Type, 0, t));
                    // A term found as a component is not looked up again as a net.
                    continue;
                }
                var parts = Db.PartsOnNet(d.Id, t);
                if (parts.Count == 0) continue;
                // Net listings show at most 24 pins.
                bagian.AppendLine("net " + t + ": " + string.Join(", ", parts.Select(x => x.Comp + " pin " + x.Pin).Take(24)));
                hits.Add(new Hit(d.Id, d.Name, d.Type, 0, t));
            }
            // A boardview adds a section only when at least one term matched in it.
            if (bagian.Length > 0) sb.AppendLine("NETLIST BOARDVIEW · " + d.Name + ":\n" + bagian.ToString().TrimEnd() + "\n");
        }
        var halaman = new List<Hit>();
        foreach (var d in docs.Where(d => !IsBoard(d)))
        {
            ct.ThrowIfCancellationRequested();
            // Each term asks for up to three FTS pages per document; a page already collected for
            // an earlier term is kept once, with the first term's excerpt.
            foreach (var t in istilah)
                foreach (var (page, text) in Db.PagesWithFts(d.Id, t, 3))
                    if (!halaman.Any(h => h.DocId == d.Id && h.Page == page))
                        halaman.Add(new Hit(d.Id, d.Name, d.Type, page, Cuplik(text, t, 120)));
            // With no recognised terms, a general search limited to this document is used instead,
            // keeping only page hits; errors from that search are ignored.
            if (istilah.Count == 0)
                try { halaman.AddRange(Db.Search(q, 3, d.Id).Where(h => h.Page > 0)); } catch { }
        }
        if (halaman.Count > 0)
        {
            sb.AppendLine("HALAMAN YANG MEMUATNYA:");
            // Only the first twelve pages go into the context, and those same pages are added to
            // the hit list.
            foreach (var h in halaman.Take(12)) sb.AppendLine("• " + h.Type + " " + h.Doc + " hal " + h.Page + ": " + h.Snippet);
            hits.AddRange(halaman.Take(12));
        }
        return (sb.ToString(), hits);
    }
}
