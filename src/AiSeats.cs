/*
 * Keeps a set of admin-managed seats in Db in step with a feed file named sbr-seats.json, and also
 * builds that file. Sinkron asks Sumber for a folder and a URL from updater.cfg, reads the file
 * from the folder or else downloads it, then hands the text to Terapkan. Terapkan adds or rewrites
 * seats whose source is "ADMIN" and asks Db to prune the rest. Catat stores the outcome for
 * Terakhir and Pesan. Terbitkan writes the same "seat" layout that Terapkan reads.
 */
using System.Text;
using System.Text.Json;

namespace ObriTro;

/// <summary>Feed seat kelolaan admin (sbr-seats.json). Admin terbitkan file dari tab SBR,
///   pengguna ambil saat sinkron — seat ikut naik/turun/cabut sesuai isi file.</summary>
public static class AiSeats
{
    public const string Nama = "sbr-seats.json";

    /// <summary>Sumber feed: baris DIR= di updater.cfg (jalur tanpa server),
    /// lalu baris URL= (berkas di hosting). Tanpa keduanya = fitur tidak aktif.</summary>
    public static (string Dir, string Url) Sumber()
    {
        try
        {
            string cfg = Path.Combine(AppContext.BaseDirectory, "updater.cfg");
            string? dir = null, url = null;
            // A missing config yields no lines. A later DIR= or URL= line overwrites an earlier
            // one. t[4..] drops the four-letter prefix, so "  dir=  D:\pub " becomes "D:\pub".
            foreach (string b in File.Exists(cfg) ? File.ReadAllLines(cfg) : Array.Empty<string>())
            {
                string t = b.Trim();
                if (t.StartsWith("DIR=", StringComparison.OrdinalIgnoreCase)) dir = t[4..].Trim();
                if (t.StartsWith("URL=", StringComparison.OrdinalIgnoreCase)) url = t[4..].Trim();
            }
            return (dir ?? "", url ?? "");
        }
        catch { return ("", ""); }
    }

    /// <summary>Label sumber ini — di folder publik
    /// sudah dicek berkasnya (Ada/Belum), di hosting cukup tampilkan URL-nya.</summary>
    public static string SumberLabel()
    {
        var (Dir, Url) = Sumber();
        // Checks in the same order as Sinkron: an existing folder file, then the URL, then the
        // folder path marked as missing.
        if (Dir != "" && File.Exists(Path.Combine(Dir, Nama))) return Path.Combine(Dir, Nama);
        // Trailing slashes are trimmed, so a URL with or without a final "/" gives the same file
        // path.
        if (Url != "") return Url.TrimEnd('/') + "/sbr-seats.json";
        return Dir != "" ? Path.Combine(Dir, Nama) + " (belum ada berkasnya)"
                         : "(feed belum diatur di updater.cfg)";
    }

    /// <summary>Ambil dari folder publik (lokal) atau URL (jalur hosting). Prioritas
    /// folder; fallback URL kalau berkas di folder tidak ada.
    /// Gagal/tidak ada berkas → pertahankan seat apa adanya.</summary>
    public static async Task<HasilSinkron> Sinkron()
    {
        var (dir, url) = Sumber();
        string? json = null; string sumber = "";
        try
        {
            if (dir != "")
            {
                string berkas = Path.Combine(dir, Nama);
                if (File.Exists(berkas))
                {
                    json = await Task.Run(() => File.ReadAllText(berkas, Encoding.UTF8));
                    sumber = berkas;
                }
            }
            // The URL is tried only when the folder gave no text.
            if (json == null && url != "")
            {
                string u = url.TrimEnd('/') + "/sbr-seats.json";
                // GetStringAsync throws on a non-success status or after the 20-second timeout,
                // and the catch below turns that into a failed result.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                json = await http.GetStringAsync(u);
                sumber = u;
            }
        }
        catch (Exception e)
        {
            // Reports the configured URL, or the folder if there is no URL, rather than the source
            // actually tried. No seat has been touched at this point.
            var g = new HasilSinkron(false, url != "" ? url : dir, 0, 0, 0, 0,
                "berkas seat tidak bisa diambil: " + e.Message);
            Catat(g);
            return g;
        }
        if (json == null)
        {
            var b = new HasilSinkron(false, SumberLabel(), 0, 0, 0, 0,
                "belum ada sbr-seats.json di feed — terbitkan dari tab SBR KELOLA SEAT");
            Catat(b);
            return b;
        }
        var h = Terapkan(json, sumber);
        Catat(h);
        return h;
    }

    /// <summary>Jejak sinkron terakhir (waktu dan pesan) disimpan di Db.</summary>
    private static void Catat(HasilSinkron r)
    {
        // Only a success gets a new timestamp. A failure writes back the stored value, so the last
        // good sync time stays, while the message is always replaced.
        Db.Set("ai_sync_at", r.Ok ? DateTime.Now.ToString("yyyy-MM-dd HH:mm") : Db.Get("ai_sync_at"));
        Db.Set("ai_sync_msg", r.Ok
            ? "sinkron dari " + r.Sumber + " · +" + r.Tambah + " ubah " + r.Ubah + " cabut " + r.Cabut + " lewat " + r.Lewat
            : r.Pesan);
    }

    public static string Terakhir => Db.Get("ai_sync_at");
    public static string Pesan => Db.Get("ai_sync_msg");

    /// <summary>Baca dan terapkan isi sbr-seats.json. Seat milik admin disinkronkan
    /// (termasuk cabut yang hilang dari file); seat milik sumber lain
    /// tidak disentuh. HWID "-" = lepas ikatan, kosong = biarkan, lainnya = ganti.</summary>
    public static HasilSinkron Terapkan(string json, string sumber)
    {
        List<Baris> daftar;
        try
        {
            // The whole file is parsed before any Db write, so a broken file leaves every seat
            // unchanged.
            using var doc = JsonDocument.Parse(json);
            if (!Coba(doc.RootElement, "seat", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return new HasilSinkron(false, sumber, 0, 0, 0, 0, "berkas tidak punya daftar \"seat\"");
            daftar = new List<Baris>();
            foreach (var el in arr.EnumerateArray())
            {
                var baris = new Baris(
                    Ambil(el, "email"), Ambil(el, "hwid"),
                    Ambil(el, "tier"), Ambil(el, "until"), Ambil(el, "note"));
                // Rows without an email are dropped here and are not counted in lewat.
                if (baris.Email != "") daftar.Add(baris);
            }
        }
        catch (Exception e) { return new HasilSinkron(false, sumber, 0, 0, 0, 0, "berkas rusak: " + e.Message); }

        int tambah = 0, ubah = 0, lewat = 0, cabut = 0;
        // An email enters this set before the source and date checks, so rows later skipped for
        // those reasons are still in the set given to the prune call.
        var dibaca = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in daftar)
        {
            if (!b.Email.Contains('@')) { lewat++; continue; }
            if (!dibaca.Add(b.Email)) { lewat++; continue; }           // email ganda: yang pertama menang
            var ada = Db.AiSeatGet(b.Email);
            if (ada != null && ada.Source != "ADMIN") { lewat++; continue; }   // jangan injak sumber lain
            // Any tier other than PENUH, in any case, becomes UMUM.
            string tier = string.Equals(b.Tier, "PENUH", StringComparison.OrdinalIgnoreCase) ? "PENUH" : "UMUM";
            string until = b.Until;
            if (until != "")
            {
                // The date is only checked. The original text is what gets stored.
                if (!DateTime.TryParse(until, out _)) { lewat++; continue; }   // tanggal rusak → baris dilewati
            }
            // "" keeps the stored HWID, or "" for a new seat. "-" clears it. " ab12 " becomes
            // "AB12".
            string hwid = b.Hwid switch { "" => ada?.Hwid ?? "", "-" => "", _ => b.Hwid.Trim().ToUpperInvariant() };
            // Every rewrite of an existing admin seat counts as ubah, even when nothing changed.
            if (ada == null) tambah++; else ubah++;
            Db.AiSeatSet(b.Email, hwid, tier, until, b.Note, "ADMIN");
        }
        cabut = Db.AiSeatPruneAdmin(dibaca);
        // Ok stays true even when no seat applied; only the message differs.
        int aktif = tambah + ubah;
        return new HasilSinkron(true, sumber, tambah, ubah, cabut, lewat,
            aktif == 0 ? "berkas terbaca tapi tidak ada seat yang berlaku" : "seat kelolaan admin: " + aktif);
    }

    private static bool Coba(JsonElement o, string nama, out JsonElement nilai)
    {
        // Key names match case-insensitively and the first match wins. A non-object element makes
        // EnumerateObject throw, which Terapkan reports as a broken file.
        foreach (var p in o.EnumerateObject())
            if (string.Equals(p.Name, nama, StringComparison.OrdinalIgnoreCase)) { nilai = p.Value; return true; }
        nilai = default; return false;
    }

    /// <summary>
    /// Non-string values keep their JSON text, so a number 5 becomes "5". A missing key gives "".
    /// </summary>
    private static string Ambil(JsonElement o, string nama) =>
        Coba(o, nama, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()).Trim() : "";

    /// <summary>Susun isi sbr-seats.json dari daftar seat (dipakai tab SBR).</summary>
    public static string Terbitkan(IEnumerable<AiSeat> seats, string oleh) =>
        JsonSerializer.Serialize(new
        {
            versi = 1,
            diterbitkan = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            oleh = oleh ?? "",
            seat = (seats ?? Enumerable.Empty<AiSeat>()).Where(s => s != null && !string.IsNullOrWhiteSpace(s.Email))
                   .GroupBy(s => s.Email.Trim().ToLowerInvariant(), StringComparer.OrdinalIgnoreCase)
                   .Select(g => g.First())
                   .Select(s => new
                   {
                       email = s.Email.Trim().ToLowerInvariant(),
                       hwid = s.Hwid ?? "",
                       tier = string.Equals((s.Tier ?? "").Trim(), "PENUH", StringComparison.OrdinalIgnoreCase) ? "PENUH" : "UMUM",
                       until = s.Until ?? "",
                       note = s.Note ?? "",
                   }).ToList()
        }, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Each field holds the trimmed text from Ambil.
    /// </summary>
    private record Baris(string Email, string Hwid, string Tier, string Until, string Note);
}
