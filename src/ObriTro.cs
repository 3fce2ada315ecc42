using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ObriTro;

/// <summary>Akses fitur AI (tanya ☁, asisten): MODULAR per email + HWID PC.
/// Data seat (email → tier, HWID, berlaku-s/d) dibaca dari DB. HWID PC ini memakai MachineGuid Windows (+
/// fallback tersimpan kalau registry tak terbaca). Tier: UMUM (default, tanpa login — tanya & asisten terkunci) |
/// PENUH (login email + HWID terdaftar + belum lewat tanggal batas).</summary>
public static class AiAccess
{
    public const string Umum = "UMUM", Penuh = "PENUH";
    public const string Cari = "cari", Jejak = "jejak", Tanya = "tanya", Asisten = "asisten", Cloud = "cloud", ApiAi = "api-ai";
    static readonly HashSet<string> ButuhPenuh = new(StringComparer.OrdinalIgnoreCase) { Tanya, Asisten, Cloud, ApiAi };   // UMUM: 🔎🔗↑▶ tetap jalan; tanya/asisten/☁/api-ai terkunci
    static string? _hwid;

    public static event Action? Changed;                                           // status masuk/keluar berubah
    public static string Email { get; private set; } = "";
    public static string Tier { get; private set; } = Umum;                          // UMUM | PENUH (dibaca dari DB/seat saat Masuk())
    public static string Alasan { get; private set; } = "belum masuk — fitur AI terkunci";
    public static bool PenuhAktif => Tier == Penuh;
    /// <summary>
    /// Modules outside ButuhPenuh are always allowed. The lookup ignores case.
    /// </summary>
    public static bool Boleh(string modul) => !ButuhPenuh.Contains(modul) || PenuhAktif;
    public static bool BolehAi => PenuhAktif;                                       // asisten & tab TANYA butuh PENUH (UMUM: 🔎/🔗/↑/▶ tetap jalan)

    public static void Pulihkan() => Masuk(Db.Get("ai_email"), senyap: true);       // startup — pulihkan session terakhir

    public static bool Masuk(string email, bool senyap = false)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        // An empty email resets to UMUM and clears the stored ai_email. Keluar relies on this
        // path.
        if (email == "") { Email = ""; Tier = Umum; Alasan = "belum masuk — fitur AI terkunci"; Db.Set("ai_email", ""); Changed?.Invoke(); return false; }
        var seat = CariSeat(email);
        if (seat is null)
        {
            // In silent mode an unregistered email is not stored, so the previously saved ai_email
            // stays for the next startup.
            Email = email; Tier = Umum; Alasan = senyap ? "email belum terdaftar di PC ini" : $"email '{email}' belum terdaftar di PC ini — daftarkan di tab PENGATURAN";
            if (!senyap) Db.Set("ai_email", email);
            Changed?.Invoke(); return false;
        }
        var hwid = Hwid();
        // A seat with no HWID is bound to this PC before the tier and expiry check, so the binding
        // is written even when Berlaku then rejects the seat.
        if (string.IsNullOrEmpty(seat.Hwid)) { Db.AiSeatSet(email, hwid, seat.Tier, seat.Until, seat.Note, null); seat = seat with { Hwid = hwid }; }  // daftarkan PC ini ke seat ini untuk pertama kali
        else if (seat.Hwid != hwid) { Email = email; Tier = Umum; Alasan = $"email ini terdaftar untuk PC lain (HWID {Pendek(seat.Hwid)}, PC ini {Pendek(hwid)})"; Db.Set("ai_email", email); Changed?.Invoke(); return false; }
        if (!Berlaku(seat, DateToday, out var alasan)) { Email = email; Tier = Umum; Alasan = alasan; Db.Set("ai_email", email); Changed?.Invoke(); return false; }
        Email = email; Tier = NormalTier(seat.Tier); Alasan = "";
        Db.Set("ai_email", email);
        Db.Set("ai_seen", DateToday);    // tanggal terakhir login PENUH sukses
        Changed?.Invoke(); return Tier == Penuh;
    }

    public static void Keluar() => Masuk("", senyap: true);

    /// <summary>SINKRON SEAT ADMIN: tarik feed seat admin (sbr-seats.json) lalu daftar seat yang tersimpan di PC ini;
    /// null kalau sinkron gagal. Expires = batas dalam detik Unix, 0 = tanpa batas.</summary>
    public static List<(string Email, string Hwid, string Tier, double Expires)>? FetchSeats()
    {
        var r = Task.Run(AiSeats.Sinkron).GetAwaiter().GetResult();   // Task.Run: tanpa konteks UI, tak macet menunggu
        if (!r.Ok) return null;
        // Until is read as a date at UTC midnight. An empty or unreadable value becomes 0, meaning
        // no limit. For example, Unix day 19000 gives 19000 * 86400 = 1641600000.
        return Db.AiSeats().Select(s => (s.Email, s.Hwid, NormalTier(s.Tier),
            DateTime.TryParse(s.Until, out var u) ? (double)new DateTimeOffset(u.Date, TimeSpan.Zero).ToUnixTimeSeconds() : 0)).ToList();
    }

    /// <summary>Panggilan admin ke layanan seat butuh kunci admin; program ini tidak membawanya (Secret.AdminKey kosong),
    /// jadi selalu ditolak — kodenya dikembalikan, alasannya di Alasan. Seat admin datang lewat feed sbr-seats.json.</summary>
    public static string Register(string email, string adminKey, string tier, string until, string note, bool lepasHwid = false) => TolakAdmin(adminKey);
    public static string Delete(string email, string adminKey) => TolakAdmin(adminKey);
    /// <summary>
    /// Whatever key is passed, the call is refused. Only the message and the code differ between an
    /// empty and a non-empty key.
    /// </summary>
    static string TolakAdmin(string adminKey)
    {
        Alasan = adminKey == "" ? "program ini tidak membawa kunci admin — seat diatur admin lewat feed sbr-seats.json (SINKRON SEAT ADMIN)"
                                : "kunci admin ditolak";
        return adminKey == "" ? "tanpa-kunci-admin" : "kunci-ditolak";
    }

    /// <summary>Logika pintu (murni, agar teruji tanpa DB): dikembalikan alasan kalau ditolak.</summary>
    public static bool Berlaku(AiSeat? seat, string tanggalHariIni, out string alasan)
    {
        alasan = "";
        if (seat is null) { alasan = "seat tidak ada"; return false; }
        var t = NormalTier(seat.Tier);
        if (t != Penuh) { alasan = $"tier {t} — AI butuh PENUH"; return false; }
        var until = (seat.Until ?? "").Trim();
        if (until != "")
        {
            // An unreadable limit date denies access instead of being treated as unlimited.
            if (!DateTime.TryParse(until, out var batas) || !DateTime.TryParse(tanggalHariIni, out var hari))
            { alasan = $"tanggal batas '{until}' tidak terbaca"; return false; }
            // The limit day itself still passes; access is refused only from the following day. A
            // limit equal to today is accepted.
            if (batas.Date < hari.Date) { alasan = $"akses PENUH berakhir {until}"; return false; }
        }
        return true;
    }

    /// <summary>Sisa hari akses PENUH (kosong kalau tanpa batas atau tanggal tak terbaca).</summary>
    public static string SisaAkses()
    {
        var seat = Email == "" ? null : CariSeat(Email);
        var until = (seat?.Until ?? "").Trim();
        if (until == "" || !DateTime.TryParse(until, out var batas) || !DateTime.TryParse(DateToday, out var hari)) return "";
        // For example, a limit 3 days after today gives "3 hari lagi", and one 2 days before gives
        // "habis 2 hari lalu".
        var hingga = (int)(batas.Date - hari.Date).TotalDays;
        return hingga >= 0 ? $"{hingga} hari lagi" : $"habis {-hingga} hari lalu";
    }

    /// <summary>
    /// Anything other than PENUH, including null, blank or unknown tiers, maps to UMUM. The
    /// comparison is trimmed and case-insensitive.
    /// </summary>
    static string NormalTier(string? t) => string.Equals((t ?? "").Trim(), Penuh, StringComparison.OrdinalIgnoreCase) ? Penuh : Umum;
    static AiSeat? CariSeat(string email) => Db.AiSeatGet(email);
    static string DateToday => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>Kode HWID PC ini yang stabil: SHA-256 dari MachineGuid + awalan tetap, jadi bisa ditunjukkan/copy ke admin.</summary>
    public static string Hwid()
    {
        // The code is computed once per process and reused afterwards.
        if (_hwid is not null) return _hwid;
        var mid = "";
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            mid = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        if (mid == "") mid = Db.Get("hwid_fallback");
        // The generated fallback is saved so the same code comes back on later runs when
        // MachineGuid stays unreadable.
        if (mid == "") { mid = Guid.NewGuid().ToString("N"); Db.Set("hwid_fallback", mid); }
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("atlas-sbr|" + mid)));
        // Only the first 16 of the 64 hex characters are kept, shown as SBR- followed by four
        // groups of 4.
        return _hwid = $"SBR-{h[..4]}-{h[4..8]}-{h[8..12]}-{h[12..16]}";
    }

    /// <summary>String lengkap untuk disalin ke admin: HWID + nama mesin + SMBIOS UUID papan (kalau terbaca).</summary>
    public static string HwidRinci()
    {
        var rinci = new StringBuilder(Hwid()).Append(" @ ").Append(Environment.MachineName);
        var papan = UuidPapan();
        if (papan != "") rinci.Append("  ·  SMBIOS ").Append(papan);
        return rinci.ToString();
    }

    /// <summary>
    /// This keeps the first 12 characters plus an ellipsis, enough to tell two codes apart in a
    /// message. Null becomes "".
    /// </summary>
    static string Pendek(string? hwid) => hwid is null || hwid.Length <= 12 ? hwid ?? "" : hwid[..12] + "…";

    /// <summary>UUID papan dari firmware SMBIOS (RSMB) — kosong kalau tak terbaca. Info tambahan untuk disalin ke admin
    /// agar bisa dibandingkan selain HWID; bukan syarat gerbang (gerbang pakai MachineGuid) karena bisa 0-isi / tak terbaca tanpa hak.</summary>
    [DllImport("kernel32.dll")] static extern uint GetSystemFirmwareTable(uint provider, uint table, IntPtr buffer, uint size);
    public static string UuidPapan()
    {
        IntPtr buf = IntPtr.Zero;
        try
        {
            const uint RSMB = 0x52534D42;
            // The first call with no buffer returns the needed size. Anything above 4 MB (4 * 1024
            // * 1024 bytes) is treated as unreadable rather than allocated.
            uint need = GetSystemFirmwareTable(RSMB, 0, IntPtr.Zero, 0);
            if (need == 0 || need > 4 * 1024 * 1024) return "";
            buf = Marshal.AllocHGlobal((int)need);
            // The second call must return exactly the size reported by the first, or the table is
            // ignored.
            if (GetSystemFirmwareTable(RSMB, 0, buf, need) != need) return "";
            var d = new byte[(int)need]; Marshal.Copy(buf, d, 0, (int)need);
            // header RawSMBIOSData 8 byte; tabel SMBIOS mulai di offset 8
            int K = 8;
            for (int i = K; i + 4 <= d.Length; i += 2)   // struktur: tipe(1)+panjang(1)+handel(2)+data + string 00 00
            {
                byte type = d[i], len = d[i + 1];
                if (len < 4) break;                                      // panjang ≥4 (type+len+handel)
                // A length of at least 24 guarantees the 16 UUID bytes at offset 8 lie inside the
                // formatted area (8 + 16 = 24).
                if (type == 1 && len >= 24)                             // tipe 1 = System Information, data UUID 16 byte di offset 8
                {
                    var u = new byte[16]; Array.Copy(d, i + 8, u, 0, 16);
                    // An all-zero or all-0xFF UUID is treated as absent. Guid's byte-array
                    // constructor reads the first three fields little-endian.
                    if (u.Any(b => b != 0) && u.Any(b => b != 0xFF)) return new Guid(u).ToString();
                    return "";
                }
                // This stops on the first byte of the double-zero string terminator. The outer i
                // += 2 then steps over both zeros to the next structure header.
                for (i += len; i + 1 < d.Length && (d[i] != 0 || d[i + 1] != 0); i++) { }   // skip string "00 00"
            }
        }
        catch { }
        finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); }
        return "";
    }
}

/// <summary>Dialog masuk AI: email terdaftar berlangganan AI modular + HWID PC ini (tombol salin). Pendaftaran dilakukan
/// admin; klien hanya menunjukkan HWID dan memverifikasi email.</summary>
public sealed class AiLogin : Form
{
    readonly TextBox _email = new() { Width = 330, BackColor = Color.FromArgb(20, 26, 38), ForeColor = Color.White, Font = new Font("Segoe UI", 11), BorderStyle = BorderStyle.FixedSingle };
    readonly TextBox _hwid = new() { Width = 430, ReadOnly = true, BackColor = Color.FromArgb(16, 20, 30), ForeColor = Color.FromArgb(150, 190, 240), Font = new Font("Consolas", 9.5f), BorderStyle = BorderStyle.FixedSingle };
    readonly Label _info = new() { AutoSize = false, Width = 438, Height = 74, ForeColor = Color.FromArgb(225, 232, 244), Font = new Font("Segoe UI", 9) };
    readonly Button _masuk = new() { Text = "MASUK", Width = 110, Height = 30, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
        BackColor = Color.FromArgb(120, 255, 160), ForeColor = Color.Black, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
    readonly Button _keluar = new() { Text = "KELUAR", Width = 110, Height = 30, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
        BackColor = Color.FromArgb(255, 170, 120), ForeColor = Color.Black, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
    readonly Button _tutup = new() { Text = "TUTUP", Width = 110, Height = 30, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
        BackColor = Color.FromArgb(70, 80, 100), ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
    public AiLogin()
    {
        Text = "MASUK AI MODULAR — LUMEN STUDIO";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(470, 268);
        BackColor = Color.FromArgb(10, 14, 22); ForeColor = Color.FromArgb(225, 232, 244);

        _email.Location = new Point(16, 44); _email.Text = AiAccess.Email;          // email = daftar utama
        Controls.Add(new Label { Text = "Email Lumen Studio", Location = new Point(16, 22), AutoSize = true, ForeColor = Color.FromArgb(150, 190, 240), Font = new Font("Segoe UI", 9, FontStyle.Bold) });
        Controls.Add(_email);
        Controls.Add(new FlowLayoutPanel { Location = new Point(16, 80), Size = new Size(440, 36), FlowDirection = FlowDirection.LeftToRight, WrapContents = false });
        ((FlowLayoutPanel)Controls[^1]).Controls.Add(_masuk); ((FlowLayoutPanel)Controls[^1]).Controls.Add(_keluar); ((FlowLayoutPanel)Controls[^1]).Controls.Add(_tutup);
        Controls.Add(_info); _info.Location = new Point(16, 122);
        Controls.Add(new Label { Text = "HWID PC ini (beri nilai ini ke admin bila akses belum terbuka)", Location = new Point(16, 202), AutoSize = true, ForeColor = Color.FromArgb(150, 190, 240), Font = new Font("Segoe UI", 8.5f) });
        _hwid.Location = new Point(16, 224); _hwid.Text = AiAccess.HwidRinci();
        _hwid.MouseClick += (_, _) => _hwid.SelectAll();
        Controls.Add(_hwid);

        AcceptButton = _masuk;
        _masuk.Click += (_, _) => Coba();
        _keluar.Click += (_, _) => { AiAccess.Keluar(); Tulis(); };
        _tutup.Click += (_, _) => Close();
        _email.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Coba(); e.SuppressKeyPress = true; } };

        Tulis();
    }
    void Coba()
    {
        var ok = AiAccess.Masuk(_email.Text);
        // If Masuk cleared Email because the input was blank, the trimmed input is kept instead.
        _email.Text = AiAccess.Email != "" ? AiAccess.Email : _email.Text.Trim();   // normalisasi lower-case yg disimpan/dikembalikan AiAccess.Masuk
        Tulis(berhasil: ok);
    }
    void Tulis(bool? berhasil = null)
    {
        var t = new System.Text.StringBuilder();
        if (berhasil == true) t.AppendLine($"✔ AI MODULAR aktif di PC ini ({AiAccess.Tier}).");
        else t.AppendLine(AiAccess.PenuhAktif
            ? $"✔ status saat ini: {AiAccess.Tier} untuk {AiAccess.Email}."
            : $"✖ {(AiAccess.Alasan == "" ? "belum masuk" : AiAccess.Alasan)}");
        var sisa = AiAccess.SisaAkses();
        if (sisa != "") t.AppendLine($"   batas akses: {sisa}.");
        t.AppendLine();
        t.AppendLine(AiAccess.PenuhAktif
            ? "Fitur yang hidup: asisten AI (7b lokal + cloud bila ☁ dicentang), tab TANYA, /ai."
            : "Yang tetap jalan: 🔎 SEARCH, telusur jalur, viewer, jawaban data lokal. Yang terkunci: asisten AI, tab TANYA, /ai — butuh status PENUH dari admin.");
        t.AppendLine("Caranya: salin HWID di bawah, minta admin mendaftarkan email + HWID ini.");
        _info.Text = t.ToString();
        // Logging out only makes sense while an email is set, including one that did not reach
        // PENUH.
        _keluar.Enabled = AiAccess.Email != "";
    }
    /// <summary>
    /// The using block disposes the dialog once ShowDialog returns.
    /// </summary>
    public static void Buka(IWin32Window owner) { using var f = new AiLogin(); f.ShowDialog(owner); }
}

public sealed record HasilSinkron(bool Ok, string Sumber, int Tambah, int Ubah, int Cabut, int Lewat, string Pesan);
