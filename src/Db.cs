/*
 * Keeps a local SQLite library in library.db under the per-user data folder, and opens a new
 * connection for every call instead of keeping shared state. Init must run first because it
 * creates the tables, the FTS5 index and the triggers that later calls rely on. ImportFile stores
 * a PDF as text per page and a boardview as rows in netnodes and compinfo, handing BRDOUT files to
 * AsistenBrd.Index and other boardview text to IndexNetlist. The search methods narrow pages
 * through pages_fts and then confirm whole words with regexes, and TraceText builds its report
 * from the netlist lookups.
 */
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;

namespace ObriTro;

/// <summary>Satu hasil pencarian lintas indeks.</summary>
public record Hit(long DocId, string Doc, string Type, int Page, string Snippet);

/// <summary>Satu baris: email + HWID + paket aktif.</summary>
public record AiSeat(string Email, string Hwid, string Tier, string Until, string Note, string Updated,
    string Source = "LOKAL");

/// <summary>
/// Document type names. An automatic guess in ImportFile only yields one of these three, but an
/// explicit type is stored upper-cased exactly as passed.
/// </summary>
public static class DocTypes
{
    public static readonly string[] All = ["SCHEMATIC", "DATASHEET", "BOARDVIEW"];
}

/// <summary>Satu kasus riwayat repair.</summary>
public record Kasus(long Id, string Device, string Symptom, string Measurement, string Solution);

/// <summary>Pustaka lokal (SQLite + FTS5): dokumen, teks halaman, netlist, pengaturan, seat, kasus, cache jawaban.</summary>
public static class Db
{
    /// <summary>
    /// Fields follow the DocCols column order, which ReadDoc maps by position.
    /// </summary>
    public record DocRec(long Id, string Name, string Path, string Type, string Part, int Pages, string Status);
    /// <summary>
    /// Src is rebuilt from the JSON text that SaveAnswer stores in the answers.src column.
    /// </summary>
    public record Answer(string En, List<Hit> Src);
    /// <summary>
    /// The indexers below insert only doc_id and comp, so after indexing these four fields hold the
    /// column defaults, empty strings.
    /// </summary>
    public record CompInfo(string Val, string DType, string Pkg, string Layer);
    /// <summary>
    /// One row of NetsOfPart, giving a net and the pin of the queried component that sits on it.
    /// </summary>
    public record NetPin(string Net, string Pin);
    /// <summary>
    /// One row of PartsOnNet, giving a component and its pin on the queried net.
    /// </summary>
    public record CompPin(string Comp, string Pin);

    /// <summary>Ekstensi CAD boardview: daftar yang sama dengan BoardViewerLauncher.</summary>
    public static readonly HashSet<string> BoardviewExts = new(ZENTATIA_MANAGEMENT.Forms.BoardViewerLauncher.CadExt, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once before the first use of any Db member, so the native SQLite provider is set up
    /// before any SqliteConnection is created.
    /// </summary>
    static Db() => SQLitePCL.Batteries_V2.Init();

    /// <summary>Folder data (LocalApplicationData\SchematicBoardviewReader), dibuat bila belum ada.</summary>
    public static string Dir
    {
        // Evaluated on every Open, so a data folder deleted while the program runs is created
        // again before the database path is built.
        get
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "SchematicBoardviewReader");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>
    /// Every call returns a new open connection that the caller owns and must dispose;
    /// DefaultTimeout gives commands 30 seconds before they time out.
    /// </summary>
    public static SqliteConnection Open()
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = Path.Combine(Dir, "library.db"), DefaultTimeout = 30 }.ToString());
        c.Open();
        return c;
    }

    /// <summary>
    /// Safe to call repeatedly because every object uses IF NOT EXISTS, and WAL mode is stored in
    /// the database file itself.
    /// </summary>
    public static void Init()
    {
        using var c = Open();
        // pages_fts is an external-content index over pages, so only the triggers keep it in step;
        // the delete form must receive the same old text that was indexed, or the FTS entries
        // drift from the table.
        Exec(c, """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS settings(k TEXT PRIMARY KEY, v TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS secrets(k TEXT PRIMARY KEY, v TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS docs(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL,
                path TEXT NOT NULL UNIQUE COLLATE NOCASE, type TEXT NOT NULL, part TEXT NOT NULL DEFAULT '',
                pages INTEGER NOT NULL DEFAULT 0, status TEXT NOT NULL DEFAULT 'APPROVED');
            CREATE TABLE IF NOT EXISTS pages(id INTEGER PRIMARY KEY, doc_id INTEGER NOT NULL, page INTEGER NOT NULL,
                text TEXT NOT NULL, UNIQUE(doc_id, page));
            CREATE VIRTUAL TABLE IF NOT EXISTS pages_fts USING fts5(text, content='pages', content_rowid='id');
            CREATE TRIGGER IF NOT EXISTS pages_ai AFTER INSERT ON pages BEGIN
                INSERT INTO pages_fts(rowid, text) VALUES(new.id, new.text); END;
            CREATE TRIGGER IF NOT EXISTS pages_ad AFTER DELETE ON pages BEGIN
                INSERT INTO pages_fts(pages_fts, rowid, text) VALUES('delete', old.id, old.text); END;
            CREATE TRIGGER IF NOT EXISTS pages_au AFTER UPDATE ON pages BEGIN
                INSERT INTO pages_fts(pages_fts, rowid, text) VALUES('delete', old.id, old.text);
                INSERT INTO pages_fts(rowid, text) VALUES(new.id, new.text); END;
            CREATE TABLE IF NOT EXISTS seats(email TEXT PRIMARY KEY COLLATE NOCASE, hwid TEXT NOT NULL DEFAULT '',
                tier TEXT NOT NULL DEFAULT '', until TEXT NOT NULL DEFAULT '', note TEXT NOT NULL DEFAULT '',
                updated TEXT NOT NULL DEFAULT '', source TEXT NOT NULL DEFAULT 'LOKAL');
            CREATE TABLE IF NOT EXISTS cases(id INTEGER PRIMARY KEY AUTOINCREMENT, device TEXT NOT NULL DEFAULT '',
                symptom TEXT NOT NULL DEFAULT '', measurement TEXT NOT NULL DEFAULT '', solution TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS answers(k TEXT PRIMARY KEY, en TEXT NOT NULL, src TEXT NOT NULL, at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS servis_docs(nota TEXT NOT NULL, doc_id INTEGER NOT NULL, PRIMARY KEY(nota, doc_id));
            CREATE TABLE IF NOT EXISTS netnodes(doc_id INTEGER NOT NULL, net TEXT NOT NULL, comp TEXT NOT NULL, pin TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS netnodes_comp ON netnodes(doc_id, comp COLLATE NOCASE);
            CREATE INDEX IF NOT EXISTS netnodes_net ON netnodes(doc_id, net COLLATE NOCASE);
            CREATE TABLE IF NOT EXISTS compinfo(doc_id INTEGER NOT NULL, comp TEXT NOT NULL, val TEXT NOT NULL DEFAULT '',
                dtype TEXT NOT NULL DEFAULT '', pkg TEXT NOT NULL DEFAULT '', layer TEXT NOT NULL DEFAULT '', UNIQUE(doc_id, comp));
            CREATE TABLE IF NOT EXISTS treefix(doc_id INTEGER NOT NULL, k TEXT NOT NULL, v TEXT NOT NULL, flag INTEGER NOT NULL DEFAULT 1);
            """);
    }

    // ---- bantuan SQL (nilai selalu lewat parameter) ----
    static SqliteCommand Cmd(SqliteConnection c, string sql, params (string, object?)[] p)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // A null value becomes DBNull so SQL sees NULL; AiSeatSet's COALESCE($s, ...) and
        // ListCases' "$f IS NULL" both depend on this.
        foreach (var (k, v) in p) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd;
    }
    /// <summary>
    /// Returns the affected row count; with several statements in one text, as in Init, all of them
    /// are executed.
    /// </summary>
    static int Exec(SqliteConnection c, string sql, params (string, object?)[] p)
    {
        using var cmd = Cmd(c, sql, p);
        return cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Opens and closes its own connection, so writes made through this overload never join a
    /// transaction held by the caller.
    /// </summary>
    static int Exec(string sql, params (string, object?)[] p) { using var c = Open(); return Exec(c, sql, p); }
    /// <summary>
    /// Turns both a NULL column and a missing row into null, which lets callers finish with
    /// ?.ToString() ?? "".
    /// </summary>
    static object? Scalar(string sql, params (string, object?)[] p)
    {
        using var c = Open();
        using var cmd = Cmd(c, sql, p);
        var r = cmd.ExecuteScalar();
        return r is DBNull ? null : r;
    }
    /// <summary>
    /// Materialises every row before the connection is disposed, so the mapper must read columns
    /// only from the reader it receives.
    /// </summary>
    static List<T> Rows<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] p)
    {
        using var c = Open();
        using var cmd = Cmd(c, sql, p);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }
    /// <summary>
    /// NULL becomes an empty string, and non-text columns are converted with ToString.
    /// </summary>
    static string S(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetValue(i).ToString()!;

    // ---- pengaturan & rahasia ----
    public static string Get(string key) => Scalar("SELECT v FROM settings WHERE k=$k", ("$k", key))?.ToString() ?? "";
    /// <summary>
    /// Upsert on the primary key; a null value is stored as an empty string because v is NOT NULL.
    /// </summary>
    public static void Set(string key, string value) =>
        Exec("INSERT INTO settings(k,v) VALUES($k,$v) ON CONFLICT(k) DO UPDATE SET v=excluded.v", ("$k", key), ("$v", value ?? ""));
    public static string GetSecret(string key) => Scalar("SELECT v FROM secrets WHERE k=$k", ("$k", key))?.ToString() ?? "";
    public static void SetSecret(string key, string value) =>
        Exec("INSERT INTO secrets(k,v) VALUES($k,$v) ON CONFLICT(k) DO UPDATE SET v=excluded.v", ("$k", key), ("$v", value ?? ""));

    // ---- seat AI ----
    public static AiSeat? AiSeatGet(string email) =>
        Rows("SELECT email,hwid,tier,until,note,updated,source FROM seats WHERE email=$e",
            r => new AiSeat(S(r, 0), S(r, 1), S(r, 2), S(r, 3), S(r, 4), S(r, 5), S(r, 6)), ("$e", (email ?? "").Trim())).FirstOrDefault();
    /// <summary>
    /// Ordered by email under the column's NOCASE collation.
    /// </summary>
    public static List<AiSeat> AiSeats() =>
        Rows("SELECT email,hwid,tier,until,note,updated,source FROM seats ORDER BY email",
            r => new AiSeat(S(r, 0), S(r, 1), S(r, 2), S(r, 3), S(r, 4), S(r, 5), S(r, 6)));

    /// <summary>Tambah/ubah seat. Sumber null: sumber lama tetap (seat baru → LOKAL).</summary>
    public static void AiSeatSet(string email, string hwid, string tier, string until, string note, string? source) =>
        Exec("""
            INSERT INTO seats(email,hwid,tier,until,note,updated,source) VALUES($e,$h,$t,$u,$n,$d,COALESCE($s,'LOKAL'))
            ON CONFLICT(email) DO UPDATE SET hwid=excluded.hwid, tier=excluded.tier, until=excluded.until,
                note=excluded.note, updated=excluded.updated, source=COALESCE($s, seats.source)
            """, ("$e", (email ?? "").Trim()), ("$h", hwid ?? ""), ("$t", tier ?? ""), ("$u", until ?? ""), ("$n", note ?? ""),
            ("$d", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), ("$s", source));

    /// <summary>Hapus seat kelolaan admin yang tak ada lagi di daftar; seat sumber lain tak disentuh.</summary>
    public static int AiSeatPruneAdmin(HashSet<string> keep)
    {
        // Only rows whose source is ADMIN are candidates. keep is matched with the set's own
        // comparer, while the email column compares without case, so the caller's comparer decides
        // whether "A@x" keeps "a@x". Each delete runs on its own connection and adds its affected
        // rows to the count.
        int n = 0;
        foreach (var e in Rows("SELECT email FROM seats WHERE source='ADMIN'", r => r.GetString(0)))
            if (!keep.Contains(e)) n += Exec("DELETE FROM seats WHERE email=$e", ("$e", e));
        return n;
    }

    // ---- dokumen ----
    const string DocCols = "id,name,path,type,part,pages,status";
    /// <summary>
    /// Reads columns by position in DocCols order; pages is read as a 32-bit integer.
    /// </summary>
    static DocRec ReadDoc(SqliteDataReader r) =>
        new(r.GetInt64(0), S(r, 1), S(r, 2), S(r, 3), S(r, 4), r.GetInt32(5), S(r, 6));

    /// <summary>
    /// The filter is upper-cased to match the upper-case stored types; ties on a case-insensitive
    /// name are broken by id.
    /// </summary>
    public static List<DocRec> Docs(string? type = null) => string.IsNullOrEmpty(type)
        ? Rows($"SELECT {DocCols} FROM docs ORDER BY name COLLATE NOCASE, id", ReadDoc)
        : Rows($"SELECT {DocCols} FROM docs WHERE type=$t ORDER BY name COLLATE NOCASE, id", ReadDoc, ("$t", type!.ToUpperInvariant()));
    /// <summary>
    /// Returns null when no document has this id.
    /// </summary>
    public static DocRec? GetDoc(long id) => Rows($"SELECT {DocCols} FROM docs WHERE id=$i", ReadDoc, ("$i", id)).FirstOrDefault();

    /// <summary>
    /// Writes the status as given, with no check against PENDING or APPROVED.
    /// </summary>
    public static void SetStatus(long id, string status) => Exec("UPDATE docs SET status=$s WHERE id=$i", ("$s", status), ("$i", id));
    public static void SetType(long id, string type) => Exec("UPDATE docs SET type=$t WHERE id=$i", ("$t", type), ("$i", id));
    public static void SetPart(long id, string part) => Exec("UPDATE docs SET part=$p WHERE id=$i", ("$p", part ?? ""), ("$i", id));

    /// <summary>
    /// Masukkan berkas ke pustaka: PDF → teks per halaman (FTS), boardview → netlist. Tipe "AUTO"
    /// ditebak dari berkas dan dokumennya menunggu (PENDING); tipe eksplisit langsung APPROVED.
    /// Path yang sudah ada diperbarui, bukan digandakan.
    /// </summary>
    public static long ImportFile(string path, string type, string group)
    {
        // A full path keeps re-imports of the same file through different relative paths on one
        // row, which matches the UNIQUE NOCASE path column.
        path = Path.GetFullPath(path);
        // Boardviews get no page text; their content goes into the netlist after the commit.
        bool bv = BoardviewParser.IsCadFile(path);
        var pages = bv ? new List<string>() : ReadPdfPages(path);
        // Null, empty or "AUTO" in any case counts as automatic detection.
        bool auto = string.IsNullOrEmpty(type) || type.Equals("AUTO", StringComparison.OrdinalIgnoreCase);
        string tipe = auto ? (bv ? "BOARDVIEW" : GuessPdfType(pages)) : type.ToUpperInvariant();
        // Loads every document and compares paths without case, in line with the column's
        // collation.
        var old = Docs().FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
        long id;
        using (var c = Open())
        using (var tx = c.BeginTransaction())
        {
            // A new document imported with an automatic type is stored as PENDING, and one with an
            // explicit type as APPROVED.
            if (old == null)
            {
                Exec(c, "INSERT INTO docs(name,path,type,part,pages,status) VALUES($n,$p,$t,$g,$c,$s)",
                    ("$n", Path.GetFileName(path)), ("$p", path), ("$t", tipe), ("$g", group ?? ""), ("$c", pages.Count),
                    ("$s", auto ? "PENDING" : "APPROVED"));
                // Runs on the same connection as the INSERT, which last_insert_rowid needs in
                // order to return that row's id.
                using var cmd = Cmd(c, "SELECT last_insert_rowid()");
                id = Convert.ToInt64(cmd.ExecuteScalar());
            }
            else
            {
                // The existing id is kept, so servis_docs, netnodes and treefix rows that point to
                // it stay attached.
                id = old.Id;
                // Impor ulang: tipe/status lama tetap kalau ditebak; grup kosong tak menghapus grup lama.
                Exec(c, "UPDATE docs SET pages=$c, type=$t, status=$s, part=$g WHERE id=$i",
                    ("$c", pages.Count), ("$t", auto ? old.Type : tipe), ("$s", auto ? old.Status : "APPROVED"),
                    ("$g", string.IsNullOrEmpty(group) ? old.Part : group), ("$i", id));
                // The page triggers also delete the old FTS entries before the new pages are
                // inserted.
                Exec(c, "DELETE FROM pages WHERE doc_id=$d", ("$d", id));
            }
            // Page numbers start at 1, and stored page i+1 holds the text of the PDF's page i.
            for (int i = 0; i < pages.Count; i++)
                Exec(c, "INSERT INTO pages(doc_id,page,text) VALUES($d,$p,$t)", ("$d", id), ("$p", i + 1), ("$t", pages[i]));
            tx.Commit();
        }
        // Netlist indexing opens its own transaction after the document commit, so a failure there
        // leaves the document row and pages already saved.
        if (bv)
        {
            // A BRDOUT header is checked first; any other boardview format goes through its
            // extracted text.
            if (AsistenBrd.IsBrdout(path)) AsistenBrd.Index(id, path);
            else IndexNetlist(id, BoardviewParser.ExtractFullText(path));
        }
        return id;
    }

    /// <summary>Teks tiap halaman PDF: kata per baris (kata "dobel" dinormalisasi). Bukan PDF → tanpa halaman.</summary>
    static List<string> ReadPdfPages(string path)
    {
        // Returns no pages for a file without a .pdf extension, which makes a non-PDF import store
        // zero pages.
        var res = new List<string>();
        if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return res;
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
        foreach (var page in pdf.GetPages())
        {
            var sb = new System.Text.StringBuilder();
            // Holds the bottom of the previous word. A gap larger than max(2, half the height)
            // starts a new line: with height 10 and previous bottom 100, a bottom of 103 (gap 3 <
            // 5) gets a space and a bottom of 88 (gap 12) gets a newline.
            double? y = null;
            foreach (var w in page.GetWords())
            {
                var b = w.BoundingBox;
                if (y != null) sb.Append(Math.Abs(b.Bottom - y.Value) > Math.Max(2, b.Height / 2) ? '\n' : ' ');
                sb.Append(NormalizeDoubled(w.Text));
                y = b.Bottom;
            }
            res.Add(sb.ToString());
        }
        return res;
    }

    /// <summary>
    /// A designator is one of the listed prefixes followed by 1 to 5 digits as a whole word, for
    /// example R12, PQ301 or LDO2.
    /// </summary>
    static readonly Regex DesRe = new(@"\b(?:R|C|L|U|Q|D|J|P|F|FL|FU|T|K|X|Y|Z|BT|PP|VR|RT|TH|LDO|PQ|PU|PR|PC|PL|PJ)\d{1,5}\b", RegexOptions.Compiled);
    /// <summary>
    /// Matches upper-case names that contain an underscore, such as VCC_3V3 or +PP1V8_S0, or rail
    /// names that begin with +digitsV, such as +5V or +3V3.
    /// </summary>
    static readonly Regex NetNameRe = new(@"(?<![A-Za-z0-9_])\+?[A-Z][A-Z0-9]*_[A-Z0-9_]+\b|(?<![A-Za-z0-9_])\+\d+V\d*[A-Z0-9_]*\b", RegexOptions.Compiled);
    /// <summary>
    /// Section headings; each one found counts once, no matter how often it appears.
    /// </summary>
    static readonly string[] DatasheetWords =
        ["Absolute Maximum", "Features", "Ordering Information", "Pin Configuration", "Electrical Characteristics",
         "General Description", "Typical Application", "Package Information", "Recommended Operating"];

    /// <summary>Datasheet bila kata khas datasheet menonjol; banyak designator/nama net → SCHEMATIC.</summary>
    static string GuessPdfType(List<string> pages)
    {
        // Only the first six pages are used for the guess.
        var t = string.Join("\n", pages.Take(6));
        // Counts how many distinct headings appear, without regard to case.
        int kata = DatasheetWords.Count(w => t.Contains(w, StringComparison.OrdinalIgnoreCase));
        // Distinct designators plus distinct net names; a name that repeats on many pages still
        // adds 1.
        int refs = DesRe.Matches(t).Cast<Match>().Select(m => m.Value).Distinct().Count()
                 + NetNameRe.Matches(t).Cast<Match>().Select(m => m.Value).Distinct().Count();
        // && binds tighter than ||. For example, 3 headings with 40 refs gives DATASHEET because
        // 40 < 45; 1 heading with 3 refs gives DATASHEET; 0 headings always gives SCHEMATIC.
        return kata >= 2 && refs < kata * 15 || kata >= 1 && refs < 4 ? "DATASHEET" : "SCHEMATIC";
    }

    // ---- tautan servis ----
    public static void BindServis(string nota, long docId) =>
        Exec("INSERT OR IGNORE INTO servis_docs(nota,doc_id) VALUES($n,$d)", ("$n", nota), ("$d", docId));
    /// <summary>
    /// Removes only the one link named by the nota and document pair.
    /// </summary>
    public static void UnbindServis(string nota, long docId) =>
        Exec("DELETE FROM servis_docs WHERE nota=$n AND doc_id=$d", ("$n", nota), ("$d", docId));
    /// <summary>
    /// Rowid order follows the order of binding; binding again through INSERT OR IGNORE keeps the
    /// first row and its position.
    /// </summary>
    public static List<long> DocsOfServis(string nota) =>
        Rows("SELECT doc_id FROM servis_docs WHERE nota=$n ORDER BY rowid", r => r.GetInt64(0), ("$n", nota));

    // ---- halaman & pencarian teks ----
    /// <summary>Kata utuh, tak peka huruf besar: _ dan alfanumerik dianggap bagian kata.</summary>
    static Regex WordRe(string term) =>
        new(@"(?<![A-Za-z0-9_])" + Regex.Escape(term) + @"(?![A-Za-z0-9_])", RegexOptions.IgnoreCase);

    /// <summary>Frasa FTS5 untuk satu istilah ("VCC_3V3" → "VCC_3V3" = token vcc 3v3 berurutan).</summary>
    static string Phrase(string term) => "\"" + term.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// A term with no letter or digit gives FTS no token, so it is left out of the MATCH query and
    /// checked only with the regex.
    /// </summary>
    static bool HasToken(string term) => term.Any(char.IsLetterOrDigit);

    /// <summary>Halaman dokumen yang memuat SEMUA istilah (pra-saring FTS lalu cek kata utuh).</summary>
    static List<(int Page, string Text, int Hits)> PagesMatching(long id, IList<string> terms)
    {
        // Quoted phrases joined with AND, so FTS returns only pages that hold every searchable
        // term.
        var fts = terms.Where(HasToken).Select(Phrase).ToList();
        // When no term has a token, every page of the document is scanned and the regex check
        // alone decides.
        var rows = fts.Count > 0
            ? Rows("SELECT p.page, p.text FROM pages_fts f JOIN pages p ON p.id=f.rowid WHERE pages_fts MATCH $q AND p.doc_id=$d ORDER BY p.page",
                r => (r.GetInt32(0), S(r, 1)), ("$q", string.Join(" AND ", fts)), ("$d", id))
            : Rows("SELECT page, text FROM pages WHERE doc_id=$d ORDER BY page", r => (r.GetInt32(0), S(r, 1)), ("$d", id));
        var res = new List<(int, string, int)>();
        // The FTS tokenizer splits at underscores and punctuation, so the phrase "VCC_3V3" also
        // matches "VCC 3V3"; these regexes keep only exact whole-word matches.
        var wordRes = terms.Select(WordRe).ToList();
        foreach (var (pg, txt) in rows)
        {
            // A page is kept only if each term occurs at least once, and Hits is the total of all
            // occurrences across the terms.
            var counts = wordRes.Select(re => re.Matches(txt).Count).ToList();
            if (counts.All(n => n > 0)) res.Add((pg, txt, counts.Sum()));
        }
        return res;
    }

    /// <summary>Halaman yang memuat istilah sebagai kata utuh; halaman dengan kemunculan terbanyak lebih dulu.</summary>
    public static List<(int Page, string Text)> PagesWithFts(long id, string term, int max)
    {
        // A null or blank term returns no pages and skips the database entirely.
        term = (term ?? "").Trim();
        if (term == "") return new();
        // Pages with the most hits come first, ties go in page order, and max limits the count
        // after sorting.
        return PagesMatching(id, [term]).OrderByDescending(x => x.Hits).ThenBy(x => x.Page).Take(max)
            .Select(x => (x.Page, x.Text)).ToList();
    }

    /// <summary>Halaman yang memuat setiap kata query (bar cari), urut halaman.</summary>
    public static List<(int Page, string Text)> PagesWithAllFts(long id, string terms)
    {
        // The query is split on whitespace, so each word must appear on the page, in any order.
        var w = (terms ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return new();
        return PagesMatching(id, w).Select(x => (x.Page, x.Text)).ToList();
    }

    /// <summary>Halaman yang memuat teks apa adanya (substring), urut halaman.</summary>
    public static List<(int Page, string Text)> PagesWith(long id, string term, int max) =>
        Rows("SELECT page, text FROM pages WHERE doc_id=$d AND instr(lower(text), lower($t)) > 0 ORDER BY page LIMIT $m",
            r => (r.GetInt32(0), S(r, 1)), ("$d", id), ("$t", term ?? ""), ("$m", max));

    /// <summary>
    /// Returns an empty string for a missing page or a document that has no pages.
    /// </summary>
    public static string PageText(long id, int page) =>
        Scalar("SELECT text FROM pages WHERE doc_id=$d AND page=$p", ("$d", id), ("$p", page))?.ToString() ?? "";

    /// <summary>
    /// Stops adding pages once maxChars is reached; the last page may overshoot and is cut off.
    /// With maxChars 10 and pages "abcdefgh" and "xyz", 9 chars are followed by "xyz\n" and the
    /// result is cut to 10.
    /// </summary>
    public static string AllPageText(long id, int maxChars)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var t in Rows("SELECT text FROM pages WHERE doc_id=$d ORDER BY page", r => S(r, 0), ("$d", id)))
        {
            if (sb.Length >= maxChars) break;
            sb.Append(t).Append('\n');
        }
        return sb.Length > maxChars ? sb.ToString(0, maxChars) : sb.ToString();
    }

    /// <summary>
    /// Cari di seluruh pustaka (docId 0) atau satu dokumen: halaman PDF via FTS (snippet di sekitar
    /// istilah, peringkat bm25) + komponen/net netlist boardview sebagai Hit halaman 0 (Snippet = nama).
    /// </summary>
    public static List<Hit> Search(string q, int n, long docId)
    {
        // Words are runs of word characters and + - . / #, with leading and trailing . - /
        // removed. Words shorter than 2 or without a letter or digit are dropped, and duplicates
        // are removed ignoring case: "U5, +3V3." gives U5 and +3V3.
        var words = Regex.Matches(q ?? "", @"[\w+\-./#]+").Cast<Match>().Select(m => m.Value.Trim('.', '-', '/'))
            .Where(w => w.Length >= 2 && HasToken(w)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Returns nothing for an empty query or when n is zero or negative.
        if (words.Count == 0 || n <= 0) return new();
        // Phrases are joined with OR, and a lower bm25 value ranks higher. The snippet holds up to
        // 40 tokens with no highlight marks, and a docId of 0 searches all documents.
        var hits = Rows("""
            SELECT d.id, d.name, d.type, p.page, snippet(pages_fts, 0, '', '', ' … ', 40)
            FROM pages_fts f JOIN pages p ON p.id=f.rowid JOIN docs d ON d.id=p.doc_id
            WHERE pages_fts MATCH $q AND ($d=0 OR d.id=$d) ORDER BY bm25(pages_fts) LIMIT $n
            """, r => new Hit(r.GetInt64(0), S(r, 1), S(r, 2), r.GetInt32(3), S(r, 4)),
            ("$q", string.Join(" OR ", words.Select(Phrase))), ("$d", docId), ("$n", n));
        // Each word gives at most one page-0 hit per matching document. The return reserves
        // min(bv.Count, max(1, n/2)) slots: with n 10 and 3 netlist hits, 7 FTS hits plus 3; with
        // 8 netlist hits, 5 FTS hits plus the first 5 of them.
        var bv = new List<Hit>();
        foreach (var w in words)
            bv.AddRange(Rows("""
                SELECT DISTINCT d.id, d.name, d.type FROM docs d WHERE ($d=0 OR d.id=$d) AND (
                    EXISTS(SELECT 1 FROM compinfo c WHERE c.doc_id=d.id AND c.comp=$w COLLATE NOCASE)
                    OR EXISTS(SELECT 1 FROM netnodes x WHERE x.doc_id=d.id AND (x.comp=$w COLLATE NOCASE OR x.net=$w COLLATE NOCASE)))
                ORDER BY d.id
                """, r => new Hit(r.GetInt64(0), S(r, 1), S(r, 2), 0, w), ("$w", w), ("$d", docId)));
        // Hit netlist selalu kebagian tempat kalau ada.
        return hits.Take(bv.Count > 0 ? Math.Max(0, n - Math.Min(bv.Count, Math.Max(1, n / 2))) : n).Concat(bv).Take(n).ToList();
    }

    /// <summary>Bagian halaman yang nyaris tanpa teks (PDF hasil scan → &gt; 0.5).</summary>
    public static double ThinTextRatio(long id)
    {
        // Pages with fewer than 20 characters after trimming count as thin: 6 such pages out of 10
        // gives 0.6, and no pages gives 0.
        var lens = Rows("SELECT length(trim(text)) FROM pages WHERE doc_id=$d", r => r.GetInt32(0), ("$d", id));
        return lens.Count == 0 ? 0 : lens.Count(l => l < 20) / (double)lens.Count;
    }

    /// <summary>Teks halaman (mis. hasil OCR) disimpan di halaman itu; FTS ikut lewat trigger.</summary>
    public static void SetPageText(long id, int page, string text) =>
        Exec("INSERT INTO pages(doc_id,page,text) VALUES($d,$p,$t) ON CONFLICT(doc_id,page) DO UPDATE SET text=excluded.text",
            ("$d", id), ("$p", page), ("$t", text ?? ""));

    /// <summary>Tambah halaman hasil OCR di akhir dokumen; dikembalikan nomornya.</summary>
    public static int AppendOcrPage(long id, string text)
    {
        // The lookup, the insert and the count update share one transaction, so two appends get
        // different page numbers.
        using var c = Open();
        using var tx = c.BeginTransaction();
        // The new page follows whichever is higher, the stored page count or the highest stored
        // page: pages 12 and a highest page of 14 give page 15.
        using var q = Cmd(c, "SELECT MAX(COALESCE((SELECT pages FROM docs WHERE id=$d),0), COALESCE((SELECT MAX(page) FROM pages WHERE doc_id=$d),0))", ("$d", id));
        int page = Convert.ToInt32(q.ExecuteScalar()) + 1;
        Exec(c, "INSERT INTO pages(doc_id,page,text) VALUES($d,$p,$t)", ("$d", id), ("$p", page), ("$t", text ?? ""));
        // Keeps docs.pages equal to the new last page, so the next append continues from there.
        Exec(c, "UPDATE docs SET pages=$p WHERE id=$d", ("$d", id), ("$p", page));
        tx.Commit();
        return page;
    }

    /// <summary>Sekali per pustaka: teks halaman lama ditulis ulang kata demi kata lewat NormalizeDoubled.</summary>
    public static int NormalizePagesOnce()
    {
        // The flag is written only after the commit below, so a run that fails before then is
        // repeated at the next call.
        if (Get("pages_normalized") == "1") return 0;
        int n = 0;
        using (var c = Open())
        using (var tx = c.BeginTransaction())
        {
            // Every row is read into memory before any update is made on the same connection.
            var rows = new List<(long, string)>();
            using (var cmd = Cmd(c, "SELECT id, text FROM pages"))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) rows.Add((r.GetInt64(0), S(r, 1)));
            foreach (var (pid, t) in rows)
            {
                // Only runs of non-whitespace are rewritten; spacing and newlines stay as they
                // are.
                var baru = Regex.Replace(t, @"\S+", m => NormalizeDoubled(m.Value));
                // Only changed pages are written, and the update trigger re-indexes their FTS
                // entries.
                if (baru != t) n += Exec(c, "UPDATE pages SET text=$t WHERE id=$i", ("$t", baru), ("$i", pid));
            }
            tx.Commit();
        }
        Set("pages_normalized", "1");
        return n;
    }

    /// <summary>Teks PDF yang tiap hurufnya tercetak dua kali ("RR1122" → "R12"); teks lain (juga angka saja, mis. "1100") tetap.</summary>
    public static string NormalizeDoubled(string s)
    {
        // Text shorter than 4, of odd length or with no letter is returned unchanged: "1100",
        // "AA1" and "ZZ" stay as they are, and null becomes "".
        if (s == null || s.Length < 4 || s.Length % 2 != 0 || !s.Any(char.IsLetter)) return s ?? "";
        // Any unequal pair means the text is not doubled: "RR1123" fails at "23" and is returned
        // whole.
        for (int i = 0; i < s.Length; i += 2) if (s[i] != s[i + 1]) return s;
        return string.Concat(Enumerable.Range(0, s.Length / 2).Select(i => s[2 * i]));
    }

    // ---- kasus & cache jawaban ----
    public static List<Kasus> ListCases(string? filter) =>
        Rows("""
            SELECT id,device,symptom,measurement,solution FROM cases
            WHERE $f IS NULL OR device LIKE $l OR symptom LIKE $l OR measurement LIKE $l OR solution LIKE $l ORDER BY id DESC
            """, r => new Kasus(r.GetInt64(0), S(r, 1), S(r, 2), S(r, 3), S(r, 4)),
            ("$f", filter), ("$l", "%" + (filter ?? "") + "%"));

    /// <summary>
    /// Returns null when the key is absent; a stored JSON null becomes an empty source list.
    /// </summary>
    public static Answer? LoadAnswer(string key) =>
        Rows("SELECT en, src FROM answers WHERE k=$k", r => new Answer(S(r, 0),
            System.Text.Json.JsonSerializer.Deserialize<List<Hit>>(S(r, 1)) ?? new()), ("$k", key)).FirstOrDefault();

    /// <summary>
    /// Upserts on the key, stamps local time, and stores a null source list as "[]".
    /// </summary>
    public static void SaveAnswer(string key, string answer, List<Hit> src) =>
        Exec("INSERT INTO answers(k,en,src,at) VALUES($k,$e,$s,$a) ON CONFLICT(k) DO UPDATE SET en=excluded.en, src=excluded.src, at=excluded.at",
            ("$k", key), ("$e", answer ?? ""), ("$s", System.Text.Json.JsonSerializer.Serialize(src ?? new())),
            ("$a", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));

    // ---- netlist boardview ----
    static readonly Regex PinLineRe = new(
        @"\b(?<c>(?:R|C|L|U|Q|D|J|P|F|FL|FU|T|K|X|Y|Z|BT|PP|VR|RT|TH|LDO)\d{1,5})(?:[.\-:]|\s+(?:PIN\s*)?)(?<p>[A-Z]{0,2}\d{1,3})\s+(?<n>\+?[A-Z][A-Z0-9_+\-\/.]{3,}|\+[0-9][A-Z0-9_+\-\/.]{2,})",
        RegexOptions.Compiled);

    /// <summary>
    /// Netlist dari teks boardview non-BRDOUT: designator → compinfo; baris "U5.3 VCC_3V3" /
    /// "U5 3 VCC_3V3" → netnodes. Dikembalikan jumlah pin (netnodes) yang tersimpan.
    /// </summary>
    public static int IndexNetlist(long id, string text)
    {
        // Up to 20000 distinct designators become components. Lines such as "U5.3 VCC_3V3" or "U5
        // PIN 3 VCC_3V3" give component U5, pin 3 and net VCC_3V3.
        text ??= "";
        var parts = DesRe.Matches(text).Cast<Match>().Select(m => m.Value).Distinct().Take(20000).ToList();
        var pins = new List<(string Comp, string Pin, string Net)>();
        foreach (var line in text.Split('\n'))
            foreach (Match m in PinLineRe.Matches(line))
            {
                // Trailing . - / are removed so sentence punctuation does not end up in the net
                // name.
                var net = m.Groups["n"].Value.TrimEnd('.', '-', '/');
                // Seperti ExtractIndex: nama net harus punya _, angka, + atau -, dan bukan designator lain.
                if (!net.Contains('_') && !net.Any(char.IsDigit) && !net.Contains('+') && !net.Contains('-')) continue;
                // Skips a net that is itself a whole designator, such as "R123", which would
                // otherwise link one component to another.
                if (DesRe.IsMatch(net) && DesRe.Match(net).Value == net) continue;
                pins.Add((m.Groups["c"].Value, m.Groups["p"].Value, net));
            }
        // Only exact repeats of the same component, pin and net are removed; one pin on two nets
        // stays twice.
        pins = pins.Distinct().ToList();
        using var c = Open();
        using var tx = c.BeginTransaction();
        // Re-indexing replaces both tables for this document inside one transaction.
        Exec(c, "DELETE FROM netnodes WHERE doc_id=$d", ("$d", id));
        Exec(c, "DELETE FROM compinfo WHERE doc_id=$d", ("$d", id));
        // Components found only on pin lines are added too; INSERT OR IGNORE drops duplicates
        // under UNIQUE(doc_id, comp).
        foreach (var p in parts.Concat(pins.Select(x => x.Comp)).Distinct())
            Exec(c, "INSERT OR IGNORE INTO compinfo(doc_id,comp) VALUES($d,$c)", ("$d", id), ("$c", p));
        foreach (var (comp, pin, net) in pins)
            Exec(c, "INSERT INTO netnodes(doc_id,net,comp,pin) VALUES($d,$n,$c,$p)", ("$d", id), ("$n", net), ("$c", comp), ("$p", pin));
        tx.Commit();
        // Returns the number of pin rows written, not the number of components.
        return pins.Count;
    }

    /// <summary>Dokumen yang netlist-nya memuat komponen ini; boardview lebih dulu.</summary>
    public static IEnumerable<long> DocsWithComp(string comp) =>
        Rows("""
            SELECT d.id FROM docs d WHERE EXISTS(SELECT 1 FROM compinfo c WHERE c.doc_id=d.id AND c.comp=$c COLLATE NOCASE)
                OR EXISTS(SELECT 1 FROM netnodes x WHERE x.doc_id=d.id AND x.comp=$c COLLATE NOCASE)
            ORDER BY d.type='BOARDVIEW' DESC, d.id
            """, r => r.GetInt64(0), ("$c", (comp ?? "").Trim()));

    /// <summary>
    /// The match ignores case; returns null if the component has no compinfo row.
    /// </summary>
    public static CompInfo? GetComp(long id, string comp) =>
        Rows("SELECT val,dtype,pkg,layer FROM compinfo WHERE doc_id=$d AND comp=$c COLLATE NOCASE",
            r => new CompInfo(S(r, 0), S(r, 1), S(r, 2), S(r, 3)), ("$d", id), ("$c", comp ?? "")).FirstOrDefault();

    /// <summary>
    /// ORDER BY rowid follows the order in which the indexers inserted the components.
    /// </summary>
    public static List<string> CompComps(long id) =>
        Rows("SELECT comp FROM compinfo WHERE doc_id=$d ORDER BY rowid", r => S(r, 0), ("$d", id));

    /// <summary>
    /// Numeric pins sort by value, and non-numeric pins cast to 0 and sort by text first: pins 1,
    /// 2, 10, A1, B2 come out as A1, B2, 1, 2, 10.
    /// </summary>
    public static List<NetPin> NetsOfPart(long id, string comp) =>
        Rows("SELECT net, pin FROM netnodes WHERE doc_id=$d AND comp=$c COLLATE NOCASE ORDER BY CAST(pin AS INTEGER), pin",
            r => new NetPin(S(r, 0), S(r, 1)), ("$d", id), ("$c", comp ?? ""));

    /// <summary>
    /// Ordered by component name, then by pin number.
    /// </summary>
    public static List<CompPin> PartsOnNet(long id, string net) =>
        Rows("SELECT comp, pin FROM netnodes WHERE doc_id=$d AND net=$n COLLATE NOCASE ORDER BY comp, CAST(pin AS INTEGER)",
            r => new CompPin(S(r, 0), S(r, 1)), ("$d", id), ("$n", net ?? ""));

    /// <summary>Jejak netlist teks: pin komponen → net → komponen lain di net itu. Null kalau komponen tak ada.</summary>
    public static string? TraceText(long id, string comp)
    {
        // A component counts as present if it has a compinfo row or any pin rows.
        var info = GetComp(id, comp);
        var nets = NetsOfPart(id, comp);
        if (info == null && nets.Count == 0) return null;
        var sb = new System.Text.StringBuilder();
        var d = GetDoc(id);
        // The value is shown in parentheses only when it is not empty; without a document row the
        // id is shown instead.
        sb.Append(comp).Append(info != null && info.Val != "" ? " (" + info.Val + ")" : "").Append(" — ").AppendLine(d?.Name ?? "doc " + id);
        if (nets.Count == 0) sb.AppendLine("  (tidak ada pin terindeks)");
        foreach (var n in nets)
        {
            // Runs one query per pin and leaves out the component's own other pins on the same
            // net.
            var lain = PartsOnNet(id, n.Net).Where(x => !x.Comp.Equals(comp, StringComparison.OrdinalIgnoreCase)).ToList();
            // At most 14 neighbours are listed; with 20, the first 14 appear followed by "(+6)".
            sb.Append("  pin ").Append(n.Pin).Append(" → ").Append(n.Net).Append(": ")
              .AppendLine(lain.Count == 0 ? "(tidak terhubung ke komponen lain)"
                  : string.Join(", ", lain.Take(14).Select(x => x.Comp + "." + x.Pin)) + (lain.Count > 14 ? $" (+{lain.Count - 14})" : ""));
        }
        return sb.ToString().TrimEnd();
    }

    // ---- koreksi pohon jejak ----
    public static List<(string, string, int)> TreeFixes(long id) =>
        Rows("SELECT k, v, flag FROM treefix WHERE doc_id=$d ORDER BY rowid", r => (S(r, 0), S(r, 1), r.GetInt32(2)), ("$d", id));

    /// <summary>
    /// Replaces every value stored under this key in one transaction; a null or empty list just
    /// removes the key.
    /// </summary>
    public static void SetTreeFixes(long docId, string key, List<string> values)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        Exec(c, "DELETE FROM treefix WHERE doc_id=$d AND k=$k", ("$d", docId), ("$k", key));
        foreach (var v in values ?? new())
            Exec(c, "INSERT INTO treefix(doc_id,k,v,flag) VALUES($d,$k,$v,1)", ("$d", docId), ("$k", key), ("$v", v));
        tx.Commit();
    }
}
