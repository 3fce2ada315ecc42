using System.Text.RegularExpressions;

namespace ObriTro;

// SCAFFOLD: signatures only, bodies to be written.
public static class Asisten
{
    public record Temuan(long DocId, string Doc, string Type, int Page, int Hits, int Occ, string Info);
    public record Jawaban(string Answer, List<string> Notes, string Via, bool Cached, List<Hit> Hits);
    public static readonly Regex TautanPat = new("x");
    public static IReadOnlyList<Db.DocRec> Scope(IEnumerable<Db.DocRec> docs) => throw new NotImplementedException();
    public static (long DocId, int Page)? CariIstilah(string term, IReadOnlyList<Db.DocRec> docs) => throw new NotImplementedException();
    public static List<Temuan> CariSemua(string term, IReadOnlyList<Db.DocRec> docs, int max) => throw new NotImplementedException();
    public static string Ringkasan(string term, List<Temuan> hasil, int nBerkas) => throw new NotImplementedException();
    public static Task<Jawaban> AskAsync(string q, IReadOnlyList<Db.DocRec> docs, List<(string peran, string isi)> hist, bool cloud, CancellationToken ct) => throw new NotImplementedException();
}
