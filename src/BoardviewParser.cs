using System.Text;
using System.Text.RegularExpressions;

namespace ObriTro;

public static class BoardviewParser
{
    public static bool IsCadFile(string f) =>
        Db.BoardviewExts.Contains(Path.GetExtension(f).ToLowerInvariant());

    public static List<string> ExtractChunks(string file)
    {
        // Chunks are 3500 characters. For example, 8000 characters give chunks of 3500, 3500 and
        // 1000. The parts and nets summary goes only on the first chunk.
        var text = ExtractText(File.ReadAllBytes(file));
        var summary = ExtractIndex(text);
        var chunks = new List<string>();
        for (int i = 0; i < text.Length; i += 3500)
            chunks.Add(text.Substring(i, Math.Min(3500, text.Length - i)));
        // Empty text still yields one chunk, so chunks[0] always exists for the summary.
        if (chunks.Count == 0) chunks.Add(text);
        chunks[0] = summary + "\n\n" + chunks[0];
        return chunks;
    }

    /// <summary>Seluruh teks boardview (tanpa batas — buat ekstrak jaringan, bukan indeks).</summary>
    public static string ExtractFullText(string file) => ExtractText(File.ReadAllBytes(file));

    static string ExtractText(byte[] raw)
    {
        // Deteksi format biner: >10% byte tak tercetak di 4KB pertama
        var first = raw.Take(4096).ToArray();
        // A first 4 KB that is more than 90% printable is read as plain text; zero bytes are not
        // printable, so a zero-padded binary header reads as binary.
        int printable = first.Count(b => b >= 9 && b <= 126);
        if (first.Length == 0 || (double)printable / first.Length > 0.9)
            return Encoding.ASCII.GetString(raw);  // teks terbaca apa adanya

        var sb = new StringBuilder();
        var run = new StringBuilder();
        foreach (byte b in raw)
        {
            // In binary files, only runs of at least four printable ASCII characters are kept, one
            // per line. The final run is flushed after the loop.
            if (b >= 32 && b < 127) run.Append((char)b);
            else
            {
                if (run.Length >= 4) sb.Append(run).Append('\n');
                run.Clear();
            }
        }
        if (run.Length >= 4) sb.Append(run);
        return sb.ToString();
    }

    static string ExtractIndex(string text)
    {
        // Pola umum designator CAD + net CAD
        var designatorRe = new Regex(@"\b(?:R|C|L|U|Q|D|J|P|F|FL|FU|T|K|X|Y|Z|BT|PP|VR|RT|TH|LDO)\d{1,5}\b", RegexOptions.Compiled);
        var netRe = new Regex(@"\b[A-Z][A-Z0-9_+\-\/.]{3,}\b", RegexOptions.Compiled);

        var des = new SortedSet<string>(StringComparer.Ordinal);
        var nets = new SortedSet<string>(StringComparer.Ordinal);

        // Batasi scan 400KB pertama agar cepat
        string sample = text.Length > 400_000 ? text[..400_000] : text;

        // Each set is capped at 4000 entries. The sets are ordinal-sorted, so the summary is
        // stable for the same input.
        foreach (Match m in designatorRe.Matches(sample))
            if (des.Count < 4000) des.Add(m.Value);

        foreach (Match m in netRe.Matches(sample))
        {
            if (nets.Count >= 4000) break;
            string v = m.Value;
            // Filter noise: buang kata alfanumerik pendek
            if (v.All(c => char.IsLetterOrDigit(c)) && v.Length < 5) continue;
            // Harus mengandung underscore, angka, atau tanda khas net
            if (!v.Contains('_') && !v.Any(char.IsDigit) && !v.Contains('+') && !v.Contains('-'))
                continue;
            nets.Add(v);
        }

        return "PARTS: " + string.Join(' ', des) + "\nNETS: " + string.Join(' ', nets);
    }
}
