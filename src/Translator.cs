/*
 * Translates English text into Indonesian by cutting it into chunks of about 3000 characters,
 * sending each chunk as a GET query to a public translation endpoint and joining the translated
 * chunks line by line. If the input is blank, an empty string comes back. If any chunk fails, the
 * whole result is a fixed fallback message instead of a partial translation.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Web;

namespace ObriTro
{
    // Terjemahan En→Id lewat endpoint publik Google Translate tanpa kunci.
    public static class Translator
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public static async Task<string> ToIndonesianAsync(string en)
        {
            if (string.IsNullOrWhiteSpace(en)) return "";
            try
            {
                var sb = new StringBuilder();
                // pecah per baris agar URL tak terlalu panjang; baris lebih dari 3000 huruf dipotong per 3000
                var cur = new StringBuilder();
                // Each line is cut into 3000-character pieces, so a 7000-character line gives
                // (7000+2999)/3000 = 3 pieces of 3000, 3000 and 1000. An empty line still gives
                // one empty piece, which keeps blank lines in place.
                foreach (var line in en.Split('\n').SelectMany(l => Enumerable.Range(0, Math.Max(1, (l.Length + 2999) / 3000)).Select(i => l.Substring(i * 3000, Math.Min(3000, l.Length - i * 3000)))))
                {
                    // A chunk is sent only when adding the next piece would push it past 3000
                    // characters. The newlines added by AppendLine count toward that length.
                    if (cur.Length > 0 && cur.Length + line.Length > 3000) { sb.AppendLine(await TranslateChunk(cur.ToString())); cur.Clear(); }
                    cur.AppendLine(line);
                }
                if (cur.Length > 0) sb.AppendLine(await TranslateChunk(cur.ToString()));
                return sb.ToString().Trim();
            }
            catch { return "(terjemahan tidak tersedia — cek koneksi internet)"; }
        }

        private static async Task<string> TranslateChunk(string text)
        {
            var url = "https://translate.googleapis.com/translate_a/single?client=gtx&sl=en&tl=id&dt=t&q=" + Uri.EscapeDataString(text);
            var res = await Http.GetStringAsync(url);
            using var d = JsonDocument.Parse(res);
            var sb = new StringBuilder();
            // The translated text is the first element of each entry in the response's first
            // top-level array. Those pieces are joined in order.
            foreach (var seg in d.RootElement[0].EnumerateArray()) sb.Append(seg[0].GetString());
            return sb.ToString();
        }
    }
}
