using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ObriTro;

/// <summary>Arsip servis lokal — berkas database Program Servis (tabel `servis_lokal`).
/// Dokumen dipadankan ke servis lewat merk/tipe (<see cref="Kecocokan"/>) atau tautan nota.</summary>
public static class ServisLocal
{
    /// <summary>null artinya tidak ditemukan di drive mana pun.</summary>
    private static string? _dbPath;
    private static DateTime _dbChecked;
    private static readonly object Gate = new();

    /// <summary>Keterangan terakhir dari pembacaan arsip (kosong kalau tidak ada masalah).</summary>
    public static string Pesan = "";
    /// <summary>Jumlah nota di arsip; -1 kalau belum atau tidak terbaca.</summary>
    public static int Total = -1;

    /// <summary>Berkas database Program Servis, ditemukan di drive tetap mana pun yang memuatnya.
    /// Dicari ulang kalau belum ditemukan atau hasil terakhir sudah lebih dari 10 detik.</summary>
    public static string? DatabasePath
    {
        // The lock keeps two threads from scanning drives at once and from racing on the shared
        // cache fields.
        get { lock (Gate) return FindDbPath(); }
    }
    private static string? FindDbPath()
    {
        // The cached path is reused for up to 10 seconds, and only while the file still exists.
        // Otherwise every drive is scanned again.
        if (_dbPath is not null && (DateTime.Now - _dbChecked).TotalSeconds < 10 && File.Exists(_dbPath))
            return _dbPath;
        _dbChecked = DateTime.Now;
        const string rel = @"ZentaTia\MANAJEMEN SERVIS\program-servis-local.db";
        var cari = new List<string>();
        // Jalur yang ditunjuk langsung lewat berkas konfigurasi ikut dipertimbangkan lebih dulu.
        try
        {
            string f = Path.Combine(Db.Dir, "ms_servis_db.txt");
            if (File.Exists(f))
            {
                string p = File.ReadAllText(f).Trim();
                if (p.Length > 0) cari.Add(p);
            }
        }
        catch { /* tidak ada → cari sendiri */ }
        // Folder *MANAJEMEN SERVIS* di akar tiap drive tetap yang siap. Jenis drive diperiksa
        // dulu (tanpa akses disk), supaya drive jaringan/lepasan yang macet tidak disentuh.
        foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            try {
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            // Only folders directly under the drive root are searched. Both the Data\ subfolder
            // layout and the flat layout are tried for each match.
            foreach (var dir in Directory.GetDirectories(d.RootDirectory.FullName, "*MANAJEMEN SERVIS*"))
            {
                cari.Add(Path.Combine(dir, "Data", rel));
                cari.Add(Path.Combine(dir, rel));
            }
            } catch { /* drive tak terbaca / dicabut — wajar */ }
        }
        // When several candidates exist, the most recently written file wins. The configured path
        // gets no priority beyond being one of the candidates.
        _dbPath = cari.Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        return _dbPath;
    }

    public static List<ServisBuka> Open(int limit = 300)
    {
        Pesan = "";
        var db = DatabasePath;
        if (db is null) { Total = -1; Pesan = "arsip MANAJEMEN SERVIS tidak ditemukan di drive mana pun"; return new(); }
        // Hanya servis terbuka (masuk/analisa/pengerjaan).
        return OpenFrom(db, limit, hanyaBuka: true);
    }

    /// <summary>Isi arsip dari basis data mana pun. <paramref name="hanyaBuka"/> menyaring
    /// ke tahap di <see cref="TahapTerbuka"/>.</summary>
    public static List<ServisBuka> OpenFrom(string db, int limit = 300, bool hanyaBuka = true)
    {
        var daftar = new List<ServisBuka>();
        // Total is reset to -1 first. A failure before the count leaves it at -1, meaning not
        // read, instead of keeping an old value.
        Total = -1;
        try
        {
            // Dibuka read-only, tanpa pooling.
            var builder = new SqliteConnectionStringBuilder { DataSource = db, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var cn = new SqliteConnection(builder.ToString());
            cn.Open();
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM pragma_table_info('servis_lokal')";
                var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var rc = cmd.ExecuteReader()) while (rc.Read()) cols.Add(rc.GetString(0));
                // A table without an "id" column is treated as missing, since the query below
                // sorts on id.
                if (!cols.Contains("id"))
                {
                    Pesan = $"{db} tidak punya tabel servis_lokal"; return daftar;
                }
                // Total counts every row in the table. The list below is capped by limit and
                // filtered to open stages, so it can hold far fewer items.
                using (var hitung = cn.CreateCommand()) { hitung.CommandText = "SELECT COUNT(*) FROM servis_lokal"; Total = Convert.ToInt32(hitung.ExecuteScalar()); }
                // Kolom yang tidak ada di skema lama diganti string kosong.
                string Col(string nama) => cols.Contains(nama) ? nama : "''";
                using var q = cn.CreateCommand();
                q.CommandText = $@"SELECT CAST(IFNULL({Col("no_nota")},'') AS TEXT), CAST(IFNULL({Col("local_id")},'') AS TEXT),
       CAST(IFNULL({Col("jenis")},'') AS TEXT), CAST(IFNULL({Col("merk")},'') AS TEXT),
       CAST(IFNULL({Col("type")},'') AS TEXT), CAST(IFNULL({Col("kerusakan")},'') AS TEXT),
       UPPER(TRIM(CAST(IFNULL({Col("status")},'') AS TEXT))), CAST(IFNULL({Col("teknisi_name")},'') AS TEXT),
       CAST(IFNULL({Col("tanggal_masuk")},'') AS TEXT),
       CAST(IFNULL({Col("nomer_kasus")},'') AS TEXT),
       CAST(IFNULL({Col("soc_type")},'') AS TEXT), CAST(IFNULL({Col("storage_type")},'') AS TEXT),
       CAST(IFNULL({Col("storage_bga")},'') AS TEXT), CAST(IFNULL({Col("ramrom")},'') AS TEXT),
       CAST(IFNULL({Col("ram")},'') AS TEXT), CAST(IFNULL({Col("rom")},'') AS TEXT),
       CAST(IFNULL({Col("usb_type")},'') AS TEXT), CAST(IFNULL({Col("display_panel")},'') AS TEXT),
       CAST(IFNULL({Col("nama_pemilik")},'') AS TEXT), CAST(IFNULL({Col("total_biaya")},'') AS TEXT),
       CAST(IFNULL({Col("estimasi_biaya")},'') AS TEXT), CAST(IFNULL({Col("payload_json")},'') AS TEXT),
       CAST(IFNULL({Col("cloud_doc_id")},'') AS TEXT)
FROM servis_lokal
ORDER BY id DESC LIMIT $n";
                // The limit is a bound parameter. With ORDER BY id DESC, only the newest rows are
                // read.
                q.Parameters.AddWithValue("$n", limit);
                using var r = q.ExecuteReader();
                while (r.Read())
                {
                    // Tanpa nota, local_id dipakai sebagai kunci nota.
                    var nota = r.GetString(0); if (nota == "") nota = r.GetString(1);
                    string merk = Bersih(r.GetString(13)); // ramrom; cadangan "ram / rom"
                    if (merk == "") merk = (Bersih(r.GetString(14)) + " / " + Bersih(r.GetString(15))).Trim(' ','/');

                    string status = r.GetString(6), payload = r.GetString(21), kerusakan = r.GetString(5);
                    var (tahap, detail) = TahapDari(status, payload, kerusakan);
                    // Biaya: estimasi lebih dulu, cadangan total biaya.
                    string biaya = Bersih(r.GetString(20)); if (biaya == "") biaya = Bersih(r.GetString(19));
                    string cloud = Bersih(r.GetString(22));
                    var item = new ServisBuka(nota, r.GetString(2), r.GetString(3), r.GetString(4), kerusakan, status,
                        r.GetString(7), r.GetString(8),
                        Spek(r.GetString(10), r.GetString(11), r.GetString(12), merk, r.GetString(16), r.GetString(17)),
                        Bersih(r.GetString(9)), Bersih(r.GetString(18)), biaya, tahap, detail, cloud == "" ? "local:" + Bersih(r.GetString(1)) : cloud);
                    // Filtering happens after reading, so with hanyaBuka a limit of 300 rows may
                    // return fewer than 300 open jobs.
                    if (!hanyaBuka || TahapTerbuka.Contains(item.Tahap))
                        daftar.Add(item);
                }
                if (Total == 0)
                    Pesan = $"{db} kosong (0 nota di arsip lokal)";
            }
        }
        // Galat pembacaan dicatat di Pesan supaya tidak tampak seperti arsip kosong.
        catch (Exception ex) { Pesan = $"{db}: {ex.Message}"; }
        return daftar;
    }

    /// <summary>Tahap yang dianggap servis terbuka — keluaran <see cref="TahapDari"/>.</summary>
    public static readonly string[] TahapTerbuka = { "MASUK", "ANALISA", "PENGERJAAN" };

    /// <summary>Tahap alur dari nota lokal: MASUK → ANALISA → PENGERJAAN → SELESAI/GAGAL,
    /// ditentukan dari kolom status, payload (konfirmasi konsumen, pengerjaan, analisa) dan kerusakan.</summary>
    public static (string, string) TahapDari(string status, string payload, string kerusakan)
    {
        string sl = (status ?? "").Trim().ToUpperInvariant();
        // A paid or successful status ends the flow before the payload is parsed. A later "tolak"
        // in the payload cannot turn such a job into GAGAL.
        if (sl is "BERHASIL" or "LUNAS") return ("SELESAI", sl == "LUNAS" ? "LUNAS" : "BERHASIL");
        string konsumen = Konfirmasi(payload);
        if (sl == "GAGAL" || konsumen == "tolak")
            return ("GAGAL", sl == "GAGAL" ? "GAGAL" : "Ditolak konsumen");
        bool pengerjaan = HasPengerjaan(payload);
        // Real work recorded in the payload outranks a KOMPLAIN or pending status. Only an
        // explicit "tolak", already handled above, overrides it.
        if (pengerjaan && konsumen != "tolak") return ("PENGERJAAN", "Pengerjaan (lokal)");
        if (sl == "KOMPLAIN") return ("ANALISA", "Komplain garansi — perlu pemeriksaan ulang");
        // The status check here is always true by this point, because BERHASIL, LUNAS and GAGAL
        // have already returned above.
        bool pending = sl is not ("BERHASIL" or "LUNAS" or "GAGAL") && !pengerjaan && konsumen == "pending";
        bool setuju = konsumen == "setuju" || sl is ("DISETUJUI" or "BERHASIL" or "LUNAS");
        // Nota yang hanya lem LCD tidak otomatis naik ke ANALISA walau disetujui.
        bool lemLcd = LemLcdSaja(kerusakan), sah = (setuju || pengerjaan) && !lemLcd;
        if (pending && !pengerjaan) return ("ANALISA", "Menunggu konfirmasi konsumen");
        if (sah && !pengerjaan) return ("ANALISA", "Disetujui — siap dikerjakan");
        // This guard keeps a glue-only LCD job that was approved or worked on from being raised by
        // status or analysis notes. Such a job falls through to MASUK.
        if (!lemLcd || !(setuju || pengerjaan))
        {
            if (sl is "ANALISA" or "DISETUJUI") return ("ANALISA", sl == "DISETUJUI" ? "Disetujui — siap dikerjakan" : "Menunggu analisa teknisi (lokal)");
            if (sl == "PENGERJAAN") return ("ANALISA", "Menunggu analisa teknisi (lokal)");
            if (AdaAnalisa(payload))
                return ("ANALISA", "Menunggu analisa teknisi (lokal)");
        }
        return ("MASUK", sl == "DRAFT" ? "Draft lokal" : "Servis masuk (lokal)");
    }

    /// <summary>Nilai sebuah kolom dari payload_json sebagai teks datar (nama kolom tak peka huruf besar/kecil);
    /// bool menjadi "true"/"false", angka apa adanya.</summary>
    private static string Payload(string json, string field)
    {
        if (string.IsNullOrWhiteSpace(json)) return "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return "";
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Name.Equals(field, StringComparison.OrdinalIgnoreCase))
                    return p.Value.ValueKind switch {
                        JsonValueKind.String => (p.Value.GetString() ?? "").Trim(),
                        JsonValueKind.True => "true", JsonValueKind.False => "false",
                        JsonValueKind.Number => p.Value.GetRawText(), _ => ""
                    };
        }
        catch { /* payload bukan json valid */ }
        return "";
    }
    private static bool PayloadBool(string json, string field)
    { string v = Payload(json, field); return v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1"; }

    /// <summary>Keputusan konsumen: "setuju" | "tolak" | "pending" | "tidak_dilanjutkan" | "" (tak ada keputusan).
    /// Tanpa status tersimpan, menungguKonfirmasiBiayaAdmin berarti "pending".</summary>
    private static string Konfirmasi(string payload)
    {
        string v = Payload(payload, "konsumenKonfirmasiStatus").ToLowerInvariant();
        if (v == "setuju" || v == "tolak" || v == "pending" || v == "tidak_dilanjutkan") return v;
        // An explicit stored decision takes precedence. The admin-fee wait flag counts only when
        // no recognised value is present.
        if (PayloadBool(payload, "menungguKonfirmasiBiayaAdmin")) return "pending";
        return "";
    }

    /// <summary>Pengerjaan sungguhan: catatan pengerjaanTeknisi di luar baris otomatis
    /// ("Pengerjaan sesuai analisa", "Dokumentasi pengerjaan:"), atau item pengerjaan di payload.</summary>
    private static bool HasPengerjaan(string payload)
    {
        string t = Payload(payload, "pengerjaanTeknisi");
        // Work notes shorter than 8 characters count as no note. The answer then rests only on
        // whether the work-item arrays hold any entries.
        if (t.Trim().Length < 8) return AdaItemPengerjaan(payload);
        string sisa = string.Join("\n",
            t.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(x => x.Trim())
             .Where(x => x != "" && !x.StartsWith("Pengerjaan sesuai analisa", StringComparison.OrdinalIgnoreCase)
                                 && !x.StartsWith("Dokumentasi pengerjaan:", StringComparison.OrdinalIgnoreCase)));
        // The same 8-character threshold is applied again after the automatic lines are removed. A
        // note holding only generated lines therefore does not count as work.
        if (sisa.Trim().Length < 8) return AdaItemPengerjaan(payload);
        // Sisa yang masih berupa teks dokumentasi bawaan belum dihitung sebagai pengerjaan (judulnya
        // sudah tersaring dari sisa, jadi dicari di catatan asli).
        if (t.Contains("Dokumentasi pengerjaan:", StringComparison.OrdinalIgnoreCase) &&
            sisa.Contains("Catat langkah pengerjaan", StringComparison.OrdinalIgnoreCase))
            return AdaItemPengerjaan(payload);
        return true;
    }

    /// <summary>pengerjaanItemsJson / pengerjaanManualJson berisi json array dengan minimal satu entri.</summary>
    private static bool AdaItemPengerjaan(string payload)
    {
        foreach (var f in new[] { "pengerjaanItemsJson", "pengerjaanManualJson" })
        {
            string j = Payload(payload, f);
            if (j == "") continue;
            try { using var doc = JsonDocument.Parse(j); if (doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0) return true; }
            catch { /* bukan json valid — dianggap kosong */ }
        }
        return false;
    }

    /// <summary>Analisa ada kalau catatan analisa cukup panjang atau ada hasil pengukuran bermuatan.</summary>
    private static bool AdaAnalisa(string payload)
    {
        if (Payload(payload, "analisaTeknisi").Trim().Length >= 8) return true;
        if (Payload(payload, "analisaKerusakanLokal").Trim().Length >= 8) return true;
        return PunyaPengukuran(payload);
    }

    /// <summary>Semua baris kerusakan hanya lem LCD / lem backlight / jasa pasang / identitas pemilik.</summary>
    private static bool LemLcdSaja(string kerusakan)
    {
        var parts = (kerusakan ?? "").Split(new[] { '\n', '\r', ';' },
            StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x != "" && x.Length > 1).ToList();
        if (parts.Count == 0) return false;
        return parts.All(p => { string k = p.ToLowerInvariant();
            return k.Contains("lem lcd") || k.Contains("lem backlight") || k.StartsWith("jasa pasang") || k.Contains("identitas pemilik"); });
    }

    /// <summary>pengukuranAnalisa memuat nilai bermuatan selain updatedAt (objek kosong, teks kosong
    /// dan null diabaikan).</summary>
    private static bool PunyaPengukuran(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return false;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (!doc.RootElement.TryGetProperty("pengukuranAnalisa", out var p) || p.ValueKind != JsonValueKind.Object) return false;
            foreach (var prop in p.EnumerateObject())
                        if (!prop.Name.Equals("updatedAt", StringComparison.OrdinalIgnoreCase) &&
                    !(prop.Value.ValueKind == JsonValueKind.Object && !prop.Value.EnumerateObject().Any()
                    || prop.Value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(prop.Value.GetString())
                    || prop.Value.ValueKind == JsonValueKind.Null)) return true;
        }
        catch { /* payload bukan json valid */ }
        return false;
    }

    /// <summary>Rekam servis lengkap dari nomor nota atau nomor kasus; null kalau tidak ada.</summary>
    public static ServisBuka? ByNota(string nota)
    {
        if (string.IsNullOrWhiteSpace(nota)) return null;
        var db = DatabasePath;
        if (db is null) return null;
        // A lookup only sees the newest 4000 rows. Older notes are not found and null is returned.
        return OpenFrom(db, limit: 4000, hanyaBuka: false)
            .FirstOrDefault(x => Sama(x.Nota, nota) || Sama(x.NomerKasus, nota));
    }
    private static bool Sama(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Kunci tautan servis↔dokumen: nota servis terpilih, atau <paramref name="notaKonteks"/>
    /// sebagai cadangan; kosong kalau <paramref name="ikutAms"/> tidak aktif.</summary>
    public static string KunciTaut(ServisBuka? sel, string notaKonteks, bool ikutAms)
        => ikutAms ? Isi(sel?.Nota ?? "", notaKonteks) : "";
    private static string Isi(string utama, string cadangan) =>
        !string.IsNullOrWhiteSpace(utama) ? utama.Trim() : (cadangan ?? "").Trim();

    private static string Bersih(string s) => (s ?? "").Trim();

    /// <summary>Konteks rekam servis: JSON dengan properti <c>nota, merk, type, jenis</c>,
    /// atau teks biasa yang nota-nya berada sebelum tanda "·".</summary>
    public sealed record KonteksNota(string Nota, string Merk, string Tipe, string Jenis)
    {
        public static readonly KonteksNota Kosong = new("", "", "", "");

        public static KonteksNota Baca(string? t)
        {
            t = (t ?? "").Trim();
            if (t == "" || t == "-") return Kosong;
            // Plain text keeps only the part before the first "·". Text starting with "{" that
            // fails to parse is kept whole as the note.
            if (!t.StartsWith("{")) return new(t.Split('·')[0].Trim(), "", "", "");
            try
            {
                using var doc = JsonDocument.Parse(t); var e = doc.RootElement;
                var k = new KonteksNota(Str(e, "nota"), Str(e, "merk"), Str(e, "type"), Str(e, "jenis"));
                // JSON valid tapi tak berisi — teks mentah dipakai sebagai nota.
                return k.Nota == "" && k.Merk == "" && k.Tipe == "" ? new(t, "", "", "") : k;
            }
            catch { return new(t, "", "", ""); }
        }

        private static string Str(System.Text.Json.JsonElement e, string k)
            => e.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                ? v.GetString() ?? "" : "";

        /// <summary>Isi merk/tipe/jenis yang kosong dari rekam servis nota ini; yang sudah terisi diutamakan.
        /// Tidak berubah jika nota kosong atau tidak tercatat di servis lokal.</summary>
        public KonteksNota Lengkapi()
        {
            if (Nota == "")
                return this;
            // This re-reads the database through ByNota on every call.
            var r = ByNota(Nota);
            if (r == null)
                return this;
            return this with
            {
                Merk = Isi(Merk, r.Merk),
                Tipe = Isi(Tipe, r.Tipe),
                Jenis = Isi(Jenis, r.Jenis),
            };
        }

        private static string Isi(string utama, string cadangan) =>
            !string.IsNullOrWhiteSpace(utama) ? utama.Trim() : cadangan;
    }

    private static string Spek(string soc, string storage, string bga, string ramrom, string usb, string panel)
    {
        var p = new List<string>();
        if (Bersih(soc) != "") p.Add(Bersih(soc));
        // The BGA value is shown only together with a storage type. On its own it is dropped.
        if (Bersih(storage) != "") p.Add(Bersih(storage) + (Bersih(bga) == "" ? "" : " BGA " + Bersih(bga)));
        if (Bersih(ramrom) != "") p.Add(Bersih(ramrom));
        if (Bersih(usb) != "") p.Add(Bersih(usb));
        if (Bersih(panel) != "") p.Add(Bersih(panel));
        // Empty parts are skipped, so the result has no doubled separators and is "" when every
        // part is empty.
        return string.Join(" · ", p);
    }

    /// <summary>Token alfanumerik huruf kecil (panjang lebih dari satu) untuk padanan dokumen ↔ servis,
    /// diambil dari part, nama file dan dua tingkat folder asalnya.</summary>
    private static List<string> Toks(string s)
        => string.IsNullOrEmpty(s) ? new List<string>()
            : Regex.Split(s.ToLowerInvariant(), "[^a-z0-9]+").Where(t => t.Length > 1).ToList();
    private static HashSet<string> Hay(Db.DocRec d)
    {
        var set = new HashSet<string>(Toks(d.Part));
        foreach (var t in Toks(Path.GetFileNameWithoutExtension(d.Name))) set.Add(t);
        try
        {
            var dir = Path.GetDirectoryName(d.Path);
            // Only the parent folder and the grandparent folder are tokenised. A root path stops
            // early because GetDirectoryName returns null.
            for (int depth = 0; depth < 2 && dir != null; depth++, dir = Path.GetDirectoryName(dir!))
                foreach (var t in Toks(Path.GetFileName(dir))) set.Add(t);
        }
        catch { /* jalur tak sah — tak ada folder untuk diperiksa */ }
        return set;
    }

    /// <returns>Tingkat kecocokan {"TEPAT","KEMUNGKINAN"} atau null (tidak dianggap terkait).
    /// Semua token tipe harus muncul (terpisah atau sebagai satu kesatuan); merk yang juga muncul
    /// menjadikannya TEPAT, tanpa merk cukup KEMUNGKINAN. Merk tanpa tipe yang cocok tidak terkait.</returns>
    public static string? Kecocokan(Db.DocRec d, string merk, string tipe)
    {
        // The set has no order, so the concatenation joins tokens in whatever order the HashSet
        // yields them. A joined type can match across token boundaries by chance, or miss even
        // when all its pieces are present.
        var set = Hay(d); string hay = string.Concat(set);
        var tt = Toks(tipe); var tm = Toks(merk);
        // With both brand and type empty there is nothing to match on, so no document is treated
        // as related.
        if (tt.Count == 0 && tm.Count == 0) return null;
        // Every type token must appear as its own token, or, for a type of two or more tokens, all
        // type tokens joined must appear in the concatenated set. For example, type "Redmi Note 8"
        // gives "redmi","note"; a file named "redminote8" yields the single token "redminote8",
        // and "redminote" is a substring of it, so the type matches. A one-token type such as
        // "T480" must match a whole token, so a "T480s" document is not taken for it.
        bool tipeOk = tt.Count == 0 || tt.All(set.Contains) || (tt.Count > 1 && hay.Contains(string.Concat(tt)));
        bool merkOk = tm.Count == 0 || tm.All(set.Contains) || hay.Contains(string.Concat(tm));
        if (tt.Count > 0 && !tipeOk) return null;
        // If the brand is given but does not match while the type does, the level drops to
        // KEMUNGKINAN rather than null. A document is rejected only when a given type fails to
        // match.
        if (tm.Count > 0 && !merkOk) return tipeOk ? "KEMUNGKINAN" : null;
        return tipeOk && merkOk ? "TEPAT" : "KEMUNGKINAN";
    }

    /// <summary>Dokumen untuk servis terpilih: yang tertaut ke <paramref name="nota"/> ("TAUTAN") lebih dulu,
    /// lalu yang cocok merk/tipe. <paramref name="nota"/> boleh kosong (hanya cocok-merk-tipe).</summary>
    public static List<(Db.DocRec File, string Level)> FilesFor(string merk, string tipe, string nota)
    {
        var docs = Db.Docs(null);
        var tautan = string.IsNullOrWhiteSpace(nota) ? new List<long>() : Db.DocsOfServis(nota);
        var list = new List<(Db.DocRec File, string Level)>();
        foreach (var d in docs)
        {
            // Linked documents skip matching entirely. Each document appears once, and the link
            // takes precedence over its match level.
            if (tautan.Contains(d.Id)) { list.Add((d, "TAUTAN")); continue; }
            string? lv = Kecocokan(d, merk, tipe);
            if (lv != null) list.Add((d, lv));
        }
        return list
            .OrderByDescending(x => x.Level == "TAUTAN").ThenByDescending(x => x.Level == "TEPAT")
            .ThenBy(x => x.File.Type).ThenBy(x => x.File.Name).ToList();
    }
}
