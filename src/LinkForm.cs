using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZENTATIA_MANAGEMENT.Forms;

namespace ObriTro;

/// <summary>
/// Form klik-link mandiri. Satu
/// <see cref="LinkForm"/> per dokumen (boardview ATAU PDF/gambar) — diidentifikasi oleh
/// <see cref="DocId"/> dan di-aktivasi, bukan dibuat ulang, kalau sudah terbuka untuk dokumen itu.
/// </summary>
public sealed class LinkForm : Form
{
    private readonly Db.DocRec _d;
    private readonly string _term;
    private readonly int _page;
    private readonly int _occ;
    private readonly bool _cad;

    private long DocId => _d.Id;
    private PdfView? _pv;
    private Panel? _bv;
    private Process? _proc;
    private nint _hwnd;
    private readonly Label _msg = new()
    {
        Dock = DockStyle.Top,
        Height = 30,
        Visible = false,
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Color.FromArgb(255, 190, 120),   // Amber = kondisi
        Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
        Padding = new Padding(8, 0, 8, 0),
        BackColor = Color.FromArgb(20, 26, 38),
    };

    /// <summary>Satu form per dokumen-id. Kalau sudah terbuka, form itu diaktifkan, bukan dibuat baru.</summary>
    private static readonly List<LinkForm> Terbuka = [];

    private LinkForm(Db.DocRec d, string term, int page, int occ)
    {
        _d = d;
        _term = term ?? "";
        _page = page;
        _occ = occ;
        _cad = BoardViewerLauncher.IsCadFile(d.Path);
        Text = (_cad ? "BOARDVIEW · " : "HALAMAN · ") + Path.GetFileName(d.Path) + (_term == "" ? "" : " · " + _term);
        BackColor = Color.FromArgb(10, 14, 22);
        ForeColor = Color.FromArgb(225, 232, 244);
        Font = new Font("Segoe UI", 9.5f);

        // --- Posisi + icon safety ---------------------------------------------------------------
        StartPosition = FormStartPosition.Manual;
        // Ukuran tetap; posisi di tengah layar utama, sudut kiri-atas tak pernah keluar layar.
        Size = new Size(1080, 740);
        MinimumSize = new Size(520, 360);
        ShowInTaskbar = true;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { /* icon bawaan sistem kalau gagal */ }

        // Without a primary screen the area is empty, and the form lands at (16, 48).
        var wa = Screen.PrimaryScreen?.WorkingArea ?? default(Rectangle);
        Location = new Point(
            Math.Max(wa.Left + 16, wa.Left + (wa.Width - Width) / 2),
            Math.Max(wa.Top + 16, wa.Top + 48));
        // --- Esc menutup form.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        // Cleanup runs on every close path: the ✕ button, Esc and TutupSemua.
        FormClosed += (_, _) => Tutup();
    }

    public static async Task TampilkanAsync(Db.DocRec d, string term, int page, int occ)
    {
        if (d is null) return;
        // Lookup is by document id only; a second request for the same document reuses the window
        // even when term, page or occurrence differ.
        var lf = Terbuka.FirstOrDefault(x => x.DocId == d.Id);
        if (lf is null)
        {
            lf = new LinkForm(d, term, page, occ);
            // Registered before Show and loading, so a request arriving while MuatAsync is still
            // awaiting finds this form instead of opening another.
            Terbuka.Add(lf);
            lf.Show();   // ← NON-modal, "di samping" petunjuk & form lain; TIDAK pernah ShowDialog().
            await lf.MuatAsync();
            return;
        }
        // Sudah ada — AKTIVASI saja (tak bikin jendela kedua). Kalau diminta halaman/term lain:
        // pergi ke situ di jendela yg sama, tak dibuat baru — "tidak boleh double app".
        if (lf.WindowState == FormWindowState.Minimized) lf.WindowState = FormWindowState.Normal;
        lf.BringToFront();
        lf.Activate();
        await lf.PergiAsync(term, page, occ);
    }

    private async Task MuatAsync()
    {
        // --- Isi utama: panel boardview atau viewer PDF ---
        Controls.Add(_cad ? (_bv = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black })
                          : (_pv = new PdfView { Dock = DockStyle.Fill }));
        // Docking is resolved in reverse add order, so the later Top label claims its strip first
        // and the Fill content takes the rest.
        Controls.Add(_msg);   // Ditambah setelah isi Fill, supaya baris pesan menempati bagian atas.
        await PergiAsync(_term, _page, _occ);
    }

    /// <summary>
    /// Ke halaman/term ini di jendela YG SAMA — PDF dimuat sekali lalu pindah halaman,
    /// boardview dicari di jendela Board Viewer yg sudah tertanam.
    /// </summary>
    private async Task PergiAsync(string term, int page, int occ)
    {
        _msg.Visible = false;
        if (_pv is not null)
        {
            if (_pv.PageCount == 0)
            {
                _pv.LoadPdfAsync(_d.Path, 1);
                // PDF loading is not awaited; this polls PageCount every 100 ms, giving up after
                // 60 tries (about 6 s). If the count is still zero, GoToPage and FocusTerm run on
                // an empty viewer.
                for (var i = 0; i < 60 && _pv.PageCount == 0; i++) await Task.Delay(100);
            }
            // Tanpa nomor halaman: ambil halaman pertama yg memuat istilah lewat indeks FTS.
            var p = page > 0 ? page
                  : term == "" ? 1
                  : Db.PagesWithFts(_d.Id, term, 1).FirstOrDefault().Item1;
            if (p > 0) _pv.GoToPage(p);
            if (term != "" && p > 0)
            {
                await Task.Delay(120);   // biar halaman di-render dulu sebelum di-cari teksnya
                _pv.FocusTerm(term, occ, protect: false);

            }
            else if (p <= 0)
            {
                Pesan($"Istilah \"{term}\" tidak ada di {_d.Name} — halaman tidak diubah.");
            }
        }
        else
        {
            await BoardAsync(term);
        }
    }

    private async Task BoardAsync(string term)
    {
        // Board Viewer belum tertanam: jalankan, tunggu jendelanya, lalu tanam di panel ini.
        if (_hwnd == IntPtr.Zero)
        {
            Pesan("Membuka " + _d.Name + " di Board Viewer...");
            var exe = BoardViewerLauncher.FindExe();
            if (exe is null) { Pesan("Board Viewer tidak ditemukan — buka boardview itu sekali di jendela utama supaya path exe tersimpan."); return; }
            // Viewer lama (masih menunggu jendelanya, atau jendelanya tak muncul) diganti, tak dibiarkan jalan.
            try { _proc?.Kill(); } catch { }
            var proc = _proc = BoardViewerLauncher.Start(_d.Path, exe);
            if (proc is null) { Pesan("Board Viewer gagal dijalankan."); return; }
            // WaitForMainWindow runs on a pool thread so the UI stays responsive for up to 15000
            // ms; the await resumes on the UI thread before the handle is embedded.
            var h = await Task.Run(() => BoardViewerLauncher.WaitForMainWindow(proc, 15000));
            // Ditutup selagi menunggu (panelnya sudah di-dispose), atau diganti permintaan berikutnya.
            if (IsDisposed || proc != _proc) return;
            _hwnd = h;
            if (_hwnd == IntPtr.Zero) { Pesan("Jendela Board Viewer tidak ditemukan."); return; }
            BoardViewerLauncher.EmbedChild(_hwnd, _bv!);
        }
        if (term == "") { Pesan(""); return; }
        Pesan("Menyiapkan Board Viewer — memuat daftar part/jalur...");
        // Copied to a local so the background search does not read the field, which Tutup resets
        // to zero if the form closes meanwhile.
        var hwnd = _hwnd;
        string sebab = "";
        // Out parameters cannot be assigned from inside a lambda's captured variable directly, so
        // sebab is declared first and filled by TrySearch on the pool thread.
        var ok = await Task.Run(() => BoardViewerLauncher.TrySearch(hwnd, term, out sebab));
        // FORM INI bisa saja SUDAH DITUTUP (pengguna klik ✕/Esc sebelum hasil
        // Search selesai): JANGAN set apa pun di jendela yg sudah di-dispose.
        if (IsDisposed || _msg.IsDisposed) return;
        Pesan(ok
            ? ""
            : "TIDAK DITEMUKAN DI BOARD VIEWER: " + sebab);
    }

    /// <summary>
    /// An empty or null text hides the message bar instead of showing a blank strip.
    /// </summary>
    private void Pesan(string s) { _msg.Text = s ?? ""; _msg.Visible = !string.IsNullOrEmpty(s); }

    private void Tutup()
    {
        // The child window is detached before the process is killed; failures are ignored so the
        // remaining cleanup and list removal still run.
        try { if (_hwnd != IntPtr.Zero) BoardViewerLauncher.DetachChild(_hwnd); } catch { }
        try { _proc?.Kill(); } catch { }
        _proc?.Dispose();
        _hwnd = IntPtr.Zero;
        _pv?.Dispose();
        _bv?.Dispose();
        Terbuka.Remove(this);
    }

    public static void TutupSemua()
    {
        // Iterates over a copy because each Close removes the form from Terbuka through
        // FormClosed.
        foreach (var f in Terbuka.ToList()) { try { f.Close(); } catch { } }   // FormClosed → Tutup() → dihapus dari daftar
    }
}
