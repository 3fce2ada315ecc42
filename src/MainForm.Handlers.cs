using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ZENTATIA_MANAGEMENT.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using static ObriTro.Db;

namespace ObriTro;

/// <summary>Server + antarmuka asisten AI.</summary>
public partial class MainForm : Form
{
    /// <summary>Sesi satu boardview: satu file = satu instance boardviewer + pane PDF (berpasangan).</summary>
    private class DocSess
    {
        public Db.DocRec Doc;
        public PdfView Pv;
        public Panel Bv;
        public Label BvMsg;
        public IntPtr Hwnd = IntPtr.Zero;
        public Process Proc;
        public Panel Col;
        public Panel Head;
        public PdfThumbStrip Th;
        public CombGroup Grp;
        public ListBox Pick;
        public RichTextBox Tr;
        public List<(int Page, string Text)> FindHits = new();
        public int FindIdx = -1;
        public bool Link = true;           // ikut bagian LINK (cari bareng); no-link berdiri sendiri
        public string PendSig = "", LastCorr = "";   // korelasi BV per viewer: pilihan yg menunggu stabil, yg terakhir tampil
        public int PendN;
    }
    /// <summary>Tab gabungan: sekelompok sesi boardview+PDF dalam satu grid/tab.</summary>
    private class CombGroup
    {
        public TableLayoutPanel Grid;        // null = bidang "Kasus terbuka"
        public TabPage Page;                 // null = bidang "Kasus terbuka"
        public bool Utama;                   // bidang "Kasus terbuka": jadi lokasi di layar utama (mis. mini)
        public List<DocSess> Ses = new();
        public int MaxIdx = -1;
    }

    private async Task TautkanFileAsync()
    {
        var servis = _servisSel;
        if (servis == null) { MessageBox.Show(this, "Pilih nota dulu.", "Tautkan"); return; }
        using var d = new OpenFileDialog
        {
            Filter = "Dokumen|*.pdf;*.brd;*.bdv;*.fz;*.bv;*.asc;*.cad;*.cst;*.gr;*.tvw;*.bd2;*.bvr;*.brd2|Semua|*.*",
            Multiselect = true,
            Title = "Tautkan file schematic/boardview/datasheet ke nota " + servis.Nota
        };
        if (d.ShowDialog() != DialogResult.OK) return;
        var grup = (servis.Merk + " " + servis.Tipe).Trim().ToUpperInvariant();
        foreach (var file in d.FileNames)
        {
            try
            {
                // Paths are compared case-insensitively, as on Windows, so a file that is already
                // imported is bound rather than imported again.
                var doc = Docs().FirstOrDefault(x =>
                    string.Equals(x.Path, file, StringComparison.OrdinalIgnoreCase));
                if (doc == null)
                {
                    await Task.Run(() => Db.ImportFile(file, "AUTO", grup));
                    RefreshDocs();
                    // The list is searched again after the import; if the import produced no
                    // record, the file is silently left unbound.
                    doc = Docs().FirstOrDefault(x =>
                        string.Equals(x.Path, file, StringComparison.OrdinalIgnoreCase));
                }
                if (doc != null) Db.BindServis(servis.Nota, doc.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Gagal menautkan " + Path.GetFileName(file) + ":\n" + ex.Message,
                    "Tautkan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        RefreshServisDocs();
    }

    private void LepasTautan()
    {
        var servis = _servisSel;
        // Only entries linked by hand (Asal "TAUTAN") can be unbound; entries from other sources
        // are ignored.
        if (servis == null || _servisDocs.CurrentRow?.Tag is not ServisFile sf || sf.Asal != "TAUTAN") return;
        Db.UnbindServis(servis.Nota, sf.Doc.Id);
        RefreshServisDocs();
    }

    private void SalinNamaServisDoc()
    {
        if (_servisDocs.CurrentRow?.Tag is not ServisFile sf) return;
        try
        {
            // Clipboard errors, for example when another process holds the clipboard, are ignored
            // on purpose.
            Clipboard.SetText(sf.Doc.Path);
        }
        catch
        {
        }
    }

    /// <summary>Isi kolom konteks dari teks nota.</summary>
    private void BacaKonteksNota(string t)
    {
        var k = ServisLocal.KonteksNota.Baca(t).Lengkapi();
        _notaServis = k.Nota;
        _notaMerk = k.Merk;
        _notaTipe = k.Tipe;
        _notaJenis = k.Jenis;
    }

    /// <summary>Cache skor kecocokan nama per pasangan doc.</summary>
    private static readonly Dictionary<string, (int, int)> _kecocokanCache = new();
    /// <summary>Ganti tab: bidang "Kasus terbuka" kosong → pindah ke tab pertama yang punya sesi;
    /// selain itu jendela boardviewer hanya tampil di tab yang sedang dipilih.</summary>
    private void OnTabChanged(object? a, EventArgs b)
    {
        // The "Kasus terbuka" area is always at index 0. When it has no sessions, the selection is
        // redirected, posted through BeginInvoke so the tab control is not changed inside its own
        // change event.
        if (_tabs.SelectedIndex == 0 && _grps.Count > 0 && _grps[0].Ses.Count == 0)
        {
            if (_grps.Any(x => x.Page != null && x.Ses.Count > 0))
            {
                var first = _grps.First(x => x.Page != null && x.Ses.Count > 0);
                BeginInvoke(new Action(() => { if (_tabs.SelectedTab != first.Page) _tabs.SelectedTab = first.Page; }));
                return;
            }
        }
        foreach (var g in _grps)
        {
            // Groups without a Page belong to tab 0; every other group is visible only when its
            // own page is selected.
            bool sel = g.Page == null ? _tabs.SelectedIndex == 0 : _tabs.SelectedTab == g.Page;
            foreach (var cs in g.Ses)
                if (cs.Hwnd != IntPtr.Zero)
                    try { BoardViewerLauncher.SetVisible(cs.Hwnd, sel); } catch { }
        }
    }

    /// <summary>Kirim akumulasi delta panning ke WebView2 sebagai paket wheel (kelipatan 120).</summary>
    private void OnWheelTick(object? a, EventArgs b)
    {
        // Whole 120-unit wheel steps leave the accumulators; the remainder stays pending for the
        // next tick. Example: _pendY = 290 sends sv = 240 and keeps 50; _pendY = -130 sends -120
        // and keeps -10.
        int py = _pendY, px2 = _pendX, sv = 0, sh = 0;
        while (py >= 120) { sv += 120; py -= 120; }
        while (py <= -120) { sv -= 120; py += 120; }
        while (px2 >= 120) { sh += 120; px2 -= 120; }
        while (px2 <= -120) { sh -= 120; px2 += 120; }
        // The remainder is written back with a plain store, so a delta the hook adds between the
        // read above and this line is overwritten and lost.
        _pendY = py; _pendX = px2;
        var pt = Cursor.Position;
        if (sv != 0) Win32MouseHook.WheelTo(_wv2Hwnd, sv, pt);
        if (sh != 0) Win32MouseHook.WheelTo(_wv2Hwnd, sh, pt, horizontal: true);
    }

    /// <summary>Korelasi BV→PDF: baca pilihan tiap boardviewer, ambil nama komponen kandidat, dan
    /// setelah stabil cari nama itu di PDF yang di-link.</summary>
    private async void OnCorrelateTick(object? a, EventArgs b)
    {
        var bvs = AllSes().Where(x => x.Hwnd != IntPtr.Zero).ToList();
        var pdfs = AllSes().Where(x => x.Link && x.Doc != null
            && !BoardViewerLauncher.IsCadFile(x.Doc.Path)).ToList();
        if (bvs.Count == 0 || pdfs.Count == 0) return;
        // Pascapemasangan file: jeda sampai boardviewer memuat file barunya.
        if ((DateTime.Now - _bvWriteAt).TotalMilliseconds < 3000) return;
        foreach (var cs in bvs)
        {
                string? buf = null;
                // The selection is read on a worker thread; a failed read skips only this
                // boardviewer and does not stop the tick.
                try { buf = (await Task.Run(() => BoardViewerLauncher.TryReadSelectionBoth(cs.Hwnd))).Item1; }
                catch { continue; }
                // Candidates are 1 to 4 capital letters, then 1 to 6 digits, with an optional
                // trailing letter, so a part such as "PU1203A" qualifies. Duplicates are removed
                // so the signature stays stable.
                var cands = Regex.Matches(buf ?? "", @"\b[A-Z]{1,4}\d{1,6}[A-Z]?\b")
                    .Select(m => m.Value).Distinct().ToList();
                if (cands.Count == 0) continue;
                var sig = string.Join("|", cands);
                // A new signature is only remembered on the first poll; the search runs once the
                // same signature is seen on a second poll.
                if (sig != cs.PendSig) { cs.PendSig = sig; cs.PendN = 1; continue; }
                // A signature that has already been correlated is not searched again until a
                // different selection has appeared in between.
                if (++cs.PendN < 2 || sig == cs.LastCorr) continue;     // stabil 1 kali poll lagi
                _corrAt = DateTime.Now; cs.LastCorr = sig;
                _resBox?.AppendText("KORELASI BV: " + buf + " -> " + sig + Environment.NewLine);
                foreach (var ps2 in pdfs)
                {
                    // Datasheet hanya dicari kalau nama IC-nya ada di kandidat.
                    if (ps2.Doc.Type == "DATASHEET"
                        && !cands.Any(c => string.Equals(c, IcNameOf(ps2.Doc), StringComparison.OrdinalIgnoreCase))) continue;
                    bool hit = false;
                    foreach (var nm in cands)
                    {
                        foreach (var v in BoardViewerLauncher.NamaVarian(nm))
                        {
                            try { if (ShowMatchPicker(ps2, v, true, true)) { hit = true; break; } }
                            catch { }
                        }
                        if (hit) break;
                    }
                    if (!hit)
                    {
                        // DIAGNOSIS mismatch: gagal = 0 match, tapi sering karena berkas boardview lama vs schematic
                        // baru yang BEDA VARIAN PAPAN (nama die/pad tidak sama). Beri tahu berapa % nama boardview
                        // yang ada di schematic supaya bisa dibedakan dari kesalahan pemilihan yang sebenarnya.
                        var kp = await KecocokanNamaAsync(cs.Doc.Id, ps2.Doc.Id);
                        var info = cands[0] + " — 0 match";
                        // The warning is added only when fewer than 70% of the boardview names
                        // appear in the schematic. Integer division means 69/100 gives 69 and
                        // triggers it, while 7/10 gives 70 and does not. A total of 0 is skipped
                        // to avoid dividing by zero.
                        if (kp.Item2 > 0 && (kp.Item1 * 100 / kp.Item2) < 70)
                            info += " | cuma " + kp.Item1 + "/" + kp.Item2 + " nama boardview ada di " + ps2.Doc.Name
                                + " — kemungkinan berkasnya beda varian papan";
                        _resBox?.AppendText("  -> " + info + " di " + ps2.Doc.Name + Environment.NewLine);
                        if (ps2.Pick != null)
                        {
                            ps2.Pick.BeginUpdate(); ps2.Pick.Items.Clear();
                            ps2.Pick.Items.Add(info + "  (klik untuk tutup)");
                            ps2.Pick.EndUpdate();
                            // A null Tag marks this row as an information line, not a match entry.
                            ps2.Pick.Tag = null;
                            ps2.Pick.Height = 28;
                            ps2.Pick.Visible = true; ps2.Pick.BringToFront();
                        }
                    }
                }
        }
    }

    private void OnOpenQueueTick(object? a, EventArgs b)
    {
        // The first tick may run on a shorter interval; from here on the queue is drained every
        // 1500 ms.
        _openQT.Interval = 1500;
        DrainOpenQueue();
        // Path dari argumen awal: dibuka sekali.
        if (_initPaths != null)
        {
            var p = _initPaths;
            // The start-up paths are cleared before opening them, so later ticks never open them a
            // second time.
            _initPaths = null;
            if (p.Count > 0) _ = OpenPathsAsync(p);
        }
    }

    private async void OnShownCheckUpdate(object? a, EventArgs b)
    {
        await Task.Delay(2500);
        // The form may have closed during the 2.5 s delay, so the update check is skipped in that
        // case.
        if (IsDisposed) return;
        await Updater.CekDanTanyaAsync(this);
    }

    private async Task OpenPathsAsync(List<string> paths)
    {
        foreach (var p in paths)
            await OpenExternalAsync(p);
    }

    private void OnClipboardListenStart(object? a, EventArgs b) => AddClipboardFormatListener(Handle);
    private void OnFormClosingCleanup(object? a, FormClosingEventArgs b)
    {
        // Paksa keluar — tidak boleh ada window yang tertinggal / ter-stack.
        try { RemoveClipboardFormatListener(Handle); } catch { }
        _api.Stop();
        try { if (_mouseHook != IntPtr.Zero) Win32MouseHook.Unhook(_mouseHook); } catch { }
        // Lepas semua jendela boardviewer dulu sebelum prosesnya ditutup,
        // supaya tidak tersisa sebagai jendela nyasar.
        foreach (var s in AllSes())
        {
            // Each window is detached before its process is killed, so no embedded window is left
            // behind, orphaned inside this form.
            try { if (s.Hwnd != IntPtr.Zero) BoardViewerLauncher.DetachChild(s.Hwnd); } catch { }
            try { s.Proc?.Kill(); } catch { }
        }
        // The standalone boardviewer window is detached only when no session already handled it
        // above.
        try { if (_bvHwnd != IntPtr.Zero && !_sesL.Any(s => s.Hwnd == _bvHwnd)) BoardViewerLauncher.DetachChild(_bvHwnd); } catch { }
        try { _bvProc?.Kill(); } catch { }
        LinkForm.TutupSemua();
    }
    /// <summary>Cross-probe BV→PDF: lompat ke halaman hit pertama kata tsb di dokumen.</summary>
    private void OnBoardviewProbe(long did, string what)
    {
        if (_curDoc == null || did != _curDoc.Id) return;
        if (BoardViewerLauncher.IsCadFile(_curDoc.Path)) return;
        if (!_pdfView.Visible) return;   // BV→PDF nyala hanya saat panel PDF di layar
        // Only the first page with a hit is used; when there are no hits the page stays the same,
        // but the term is still focused.
        var hits = Db.PagesWithFts(did, what, 1);
        if (hits.Count > 0) _pdfView.GoToPage(hits[0].Item1);
        _pdfView.FocusTerm(what);
    }
    /// <summary>Lompat ke halaman + occurrence tertentu.</summary>
    private void OnPageOccurrenceJump(long did, string what, int pg, int occ)
    {
        if (_curDoc == null || did != _curDoc.Id || !_pdfView.Visible) return;
        _pdfView.GoToPage(pg);
        _pdfView.FocusTerm(what, occ);
    }
    private void OnTraceAll(string comp)
    {
        var doc = Docs().FirstOrDefault(x => x.Id == _trace.DocId);
        if (doc == null) return;
        new TraceAllForm(doc.Id, comp, BoardViewerLauncher.IsCadFile(doc.Path), doc.Name).Show();
    }
    private void OnExplainComponent(string comp)
    {
        _tabs.SelectedTab = _tabTanya;
        _q.Text = "In " + (_curDoc?.Name ?? "the boardview") + ": explain component " + comp + " — function, connected nets, and normal measurement points.";
        _q.Focus(); _q.SelectAll();
    }
    /// <summary>Tanya asisten tentang satu trail penelusuran.</summary>
    private void OnAskTrail(string trail)
    {
        _trailContext = trail;
        _trailJustDone = true;
        _tabs.SelectedTab = _tabTanya;
        _q.Text = "Analyze this exploration trail on the boardview:\n" + trail
                + "\nWhat circuit/signal path is this, what is its role, and which section would most likely cause a symptom if faulty?";
        // The question is sent before the box is cleared, so the trail text is what gets asked.
        AskNow();                          // jawab dari trail yang dipilih tadi, bukan teks lama di kotak tanya
        _q.Text = "";
        _q.Focus();                        // follow-up ngetik langsung, teks lama tak ikut terkirim
    }
    private void NormalizePagesBackground()
    {
        // Sekali: normalisasi teks halaman lama agar semua pencarian konsisten.
        int nf = Db.NormalizePagesOnce();
        if (nf > 0) BeginInvoke(new Action(() => _resBox?.AppendText("Perbaikan teks halaman: " + nf + " halaman dinormalisasi.\r\n")));
    }
    /// <summary>Indeks netlist semua boardview terdeteksi (sekali di background).</summary>
    private void IndexNetlistsBackground()
    {
        foreach (var d in Db.Docs("BOARDVIEW"))
        {
            try
            {
                // Boardviews that are already indexed are skipped, and a failing file does not
                // stop the others from being indexed.
                if (AsistenBrd.Indexed(d.Id)) continue;
                int n = AsistenBrd.IsBrdout(d.Path)
                    ? AsistenBrd.Index(d.Id, d.Path)
                    : Db.IndexNetlist(d.Id, BoardviewParser.ExtractFullText(d.Path));
                if (n > 0) BeginInvoke(new Action(() => _resBox?.AppendText(
                        "Netlist " + d.Name + ": " + n + " pin terindeks — jalur bisa ditanyakan ke asisten." + Environment.NewLine)));
            }
            catch { }
        }
    }

    /// <summary>Hook mouse level-rendah: geser schematic, zoom wheel, dan dobel-klik untuk tanya pilihan.</summary>
    private IntPtr MouseHookProc(int nCode, IntPtr w, IntPtr l)
    {
        // Packets the hook itself injected into WebView2 are passed through untouched, so they are
        // not re-handled as panning or zooming.
        if (nCode >= 0 && Win32MouseHook.IsOurs(l))
            return Win32MouseHook.CallNext(_mouseHook, nCode, w, l);   // paket sendiri untuk WebView2: langsung terusin
        const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_LBUTTONDBLCLK = 0x203,
                  WM_MBUTTONDOWN = 0x207, WM_MBUTTONUP = 0x208, WM_MOUSEWHEEL = 0x20a;
        const int VK_LBUTTON = 1, VK_MBUTTON = 4;
        int msg = (int)w;
        // Mode tangan: drag kiri di schematic = geser (klik kiri ditelan, tidak sampai ke viewer).
        if (_handMode && _viewer.Visible)
        {
            if (msg == WM_LBUTTONDOWN || msg == WM_LBUTTONUP || msg == WM_MOUSEMOVE)
            {
                int mx = Marshal.ReadInt32(l), my = Marshal.ReadInt32(l + 4);
                var rs = _viewer.RectangleToScreen(_viewer.ClientRectangle);
                if (msg == WM_LBUTTONDOWN && rs.Contains(mx, my))
                {
                    _panning = true; _panX = mx; _panY = my; _accX = _accY = 0;
                    // UI work is posted with BeginInvoke because the hook callback must return
                    // quickly; the grab cursor is created once and then reused.
                    BeginInvoke(new Action(() => { try { _viewer.Focus(); Cursor.Current = _curGrab ??= Win32MouseHook.EmojiCursor("✊", 28); } catch { } }));
                    // Returning 1 swallows the click, so in hand mode the viewer never receives
                    // the left button that starts a pan.
                    return (IntPtr)1;
                }
                if (msg == WM_LBUTTONUP && _panning)
                {
                    _panning = false;
                    BeginInvoke(new Action(() => { Cursor.Current = _handMode ? (_curHand ??= Win32MouseHook.EmojiCursor("✋", 28)) : Cursors.Default; }));
                    return (IntPtr)1;
                }
                if (msg == WM_MOUSEMOVE)
                {
                    bool kiri = (Win32MouseHook.KeyState(VK_LBUTTON) & 0x8000) != 0;
                    bool tengah = (Win32MouseHook.KeyState(VK_MBUTTON) & 0x8000) != 0;
                    // A button released outside the hook is caught here by polling the key state,
                    // so panning cannot stay stuck on.
                    if (_panning && !kiri && !tengah) _panning = false;   // tombol sudah dilepas di luar hook
                    if (_panning)
                    {
                        // Mouse movement is doubled and the horizontal sign is flipped before
                        // being queued for OnWheelTick. Example: dragging 10 px down and 5 px
                        // right adds 20 to _pendY and -10 to _pendX.
                        Interlocked.Add(ref _pendY, (my - _panY) * 2);
                        Interlocked.Add(ref _pendX, -(mx - _panX) * 2);
                        _panX = mx; _panY = my;
                        return (IntPtr)1;
                    }
                }
            }
        }

        if (msg == WM_MBUTTONDOWN && _viewer.Visible)   // klik tengah: mulai geser schematic
        {
            int mx = Marshal.ReadInt32(l), my = Marshal.ReadInt32(l + 4);
            var rs = _viewer.RectangleToScreen(_viewer.ClientRectangle);
            if (rs.Contains(mx, my))
            {
                _panning = true; _panX = mx; _panY = my; _accX = _accY = 0;
            }
        }
        else if (msg == WM_MOUSEMOVE && _panning)   // drag gerakkan schematic
        {
            int mx = Marshal.ReadInt32(l), my = Marshal.ReadInt32(l + 4);
            Interlocked.Add(ref _pendY, (my - _panY) * 2);
            Interlocked.Add(ref _pendX, -(mx - _panX) * 2);
            _panX = mx; _panY = my;
        }
        else if (msg == WM_MBUTTONUP)   // lepas klik tengah: berhenti pan
        {
            _panning = false;
        }

        if (nCode >= 0 && msg == WM_MOUSEWHEEL && _viewer.Visible && !_panning)   // wheel: zoom schematic
        {
            // Kalau boardviewer embed terlihat, wheel dibiarkan untuk boardview-nya sendiri.
            if (_bvHwnd == IntPtr.Zero || !_bvHost.Visible)
            {
                int mx = Marshal.ReadInt32(l), my = Marshal.ReadInt32(l + 4);
                var rs = _viewer.RectangleToScreen(_viewer.ClientRectangle);
                if (rs.Contains(mx, my))
                {
                    // The wheel delta is the signed high word of the mouseData field at offset 8;
                    // only its sign is used, so each notch changes zoom by 0.15.
                    int delta = (short)((Marshal.ReadInt32(l + 8) >> 16) & 0xffff);
                    // Zoom stays within 0.3 to 4.0. Example: at 3.95 one notch up gives 4.0, not
                    // 4.1.
                    _zoom = Math.Clamp(_zoom + (delta > 0 ? 0.15 : -0.15), 0.3, 4.0);
                    double z = _zoom;
                    // The zoom value is copied into a local first, so the posted action applies
                    // the value computed here even if _zoom changes before it runs.
                    BeginInvoke(new Action(() => { try { _viewer.ZoomFactor = z; } catch { } }));
                }
            }
        }

        // Dobel-klik di panel yang terlihat → tanyakan pilihan ke asisten
        if (nCode >= 0 && msg == WM_LBUTTONDBLCLK && _curDoc != null)
        {
            // Tentukan panel yang lagi terlihat: boardview embed (terdocking) atau PDF viewer WebView2
            Control? vis = null;
            if (_bvHwnd != IntPtr.Zero && _bvHost.Visible) vis = _bvHost;
            else if (_viewer.Visible) vis = _viewer;
            // With no visible panel the message is passed to the next hook as usual; a hook must
            // never swallow a double-click it does not handle.
            if (vis == null) return Win32MouseHook.CallNext(_mouseHook, nCode, w, l);
            int mx = Marshal.ReadInt32(l), my = Marshal.ReadInt32(l + 4);
            if (vis.RectangleToScreen(vis.ClientRectangle).Contains(mx, my))
                BeginInvoke(new Action(async () => { await Task.Delay(350); TanyakanPilihan(); }));
        }
        return Win32MouseHook.CallNext(_mouseHook, nCode, w, l);
    }
    private bool IsNotaServis(ServisBuka x) => Sama(x.Nota, _notaServis) || Sama(x.NomerKasus, _notaServis);

    /// <summary>
    /// This holds the document together with its match label as the Tag of a row in the file grid.
    /// </summary>
    private sealed record ServisFile(Db.DocRec Doc, string Asal);
}
