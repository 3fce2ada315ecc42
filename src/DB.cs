using Microsoft.Data.Sqlite;

namespace ObriTro;

/// <summary>Satu hasil pencarian lintas indeks.</summary>
public record Hit(long DocId, string Doc, string Type, int Page, string Snippet);

/// <summary>Satu baris: email + HWID + paket aktif.</summary>
public record AiSeat(string Email, string Hwid, string Tier, string Until, string Note, string Updated,
    string Source = "LOKAL");

/// <summary>
/// Holds the document type names shared across the program.
/// </summary>
public static class DocTypes
{
    /// <summary>
    /// Fixed list of document kinds; order is kept as written.
    /// </summary>
    public static readonly string[] All = ["SCHEMATIC", "DATASHEET", "BOARDVIEW"];
}

/// <summary>Satu kasus riwayat repair.</summary>
public record Kasus(long Id, string Device, string Symptom, string Measurement, string Solution);

// SCAFFOLD: signatures only, bodies to be written.
public static class Db
{
    public record DocRec(long Id, string Name, string Path, string Type, string Part, int Pages, string Status);
    public record Answer(string En, List<Hit> Src);
    public record CompInfo(string Val, string DType, string Pkg, string Layer);
    public record NetPin(string Net, string Pin);
    public record CompPin(string Comp, string Pin);
    public static readonly HashSet<string> BoardviewExts = new(StringComparer.OrdinalIgnoreCase);
    public static string Dir => throw new NotImplementedException();
    public static void Init() => throw new NotImplementedException();
    public static SqliteConnection Open() => throw new NotImplementedException();
    public static string Get(string key) => throw new NotImplementedException();
    public static void Set(string key, string value) => throw new NotImplementedException();
    public static string GetSecret(string key) => throw new NotImplementedException();
    public static void SetSecret(string key, string value) => throw new NotImplementedException();
    public static AiSeat? AiSeatGet(string email) => throw new NotImplementedException();
    public static void AiSeatSet(string email, string hwid, string tier, string until, string note, string? source) => throw new NotImplementedException();
    public static int AiSeatPruneAdmin(HashSet<string> keep) => throw new NotImplementedException();
    public static List<DocRec> Docs(string? type = null) => throw new NotImplementedException();
    public static DocRec? GetDoc(long id) => throw new NotImplementedException();
    public static long ImportFile(string path, string type, string group) => throw new NotImplementedException();
    public static void SetStatus(long id, string status) => throw new NotImplementedException();
    public static void SetType(long id, string type) => throw new NotImplementedException();
    public static void SetPart(long id, string part) => throw new NotImplementedException();
    public static void SetTreeFixes(long docId, string key, List<string> values) => throw new NotImplementedException();
    public static void BindServis(string nota, long docId) => throw new NotImplementedException();
    public static void UnbindServis(string nota, long docId) => throw new NotImplementedException();
    public static List<long> DocsOfServis(string nota) => throw new NotImplementedException();
    public static IEnumerable<long> DocsWithComp(string comp) => throw new NotImplementedException();
    public static double ThinTextRatio(long id) => throw new NotImplementedException();
    public static int AppendOcrPage(long id, string text) => throw new NotImplementedException();
    public static void SetPageText(long id, int page, string text) => throw new NotImplementedException();
    public static int NormalizePagesOnce() => throw new NotImplementedException();
    /// <summary>Teks PDF yang tiap hurufnya tercetak dua kali ("RR1122" → "R12"); teks lain tetap.</summary>
    public static string NormalizeDoubled(string s)
    {
        if (s == null || s.Length < 4 || s.Length % 2 != 0) return s ?? "";
        for (int i = 0; i < s.Length; i += 2) if (s[i] != s[i + 1]) return s;
        return string.Concat(Enumerable.Range(0, s.Length / 2).Select(i => s[2 * i]));
    }
    public static List<(int Page, string Text)> PagesWithFts(long id, string term, int max) => throw new NotImplementedException();
    public static List<(int Page, string Text)> PagesWithAllFts(long id, string terms) => throw new NotImplementedException();
    public static List<(int Page, string Text)> PagesWith(long id, string term, int max) => throw new NotImplementedException();
    public static string PageText(long id, int page) => throw new NotImplementedException();
    public static string AllPageText(long id, int maxChars) => throw new NotImplementedException();
    public static List<Hit> Search(string q, int n, long docId) => throw new NotImplementedException();
    public static List<Kasus> ListCases(string? filter) => throw new NotImplementedException();
    public static Answer? LoadAnswer(string key) => throw new NotImplementedException();
    public static void SaveAnswer(string key, string answer, List<Hit> src) => throw new NotImplementedException();
    public static int IndexNetlist(long id, string text) => throw new NotImplementedException();
    public static CompInfo? GetComp(long id, string comp) => throw new NotImplementedException();
    public static List<string> CompComps(long id) => throw new NotImplementedException();
    public static List<NetPin> NetsOfPart(long id, string comp) => throw new NotImplementedException();
    public static List<CompPin> PartsOnNet(long id, string net) => throw new NotImplementedException();
    public static string? TraceText(long id, string comp) => throw new NotImplementedException();
    public static List<(string, string, int)> TreeFixes(long id) => throw new NotImplementedException();
}
