/*
 * Manages the document sessions of the main form. Each opened file becomes a column that holds
 * either a PDF viewer, with thumbnails, a find bar, a match list and, for datasheets, a
 * translation box, or a panel hosting an external board viewer window for CAD files. Sessions
 * start in the main group `_grps[0]`, which is also the fallback for a session with no group; they
 * can be swapped, moved into combine tabs of up to three columns, and closed. Files sent by other
 * processes arrive through a note file and a queue file, are imported when unknown, optionally
 * bound to a service key, then opened. `_sesL`, `_grps` and the selected index `_selSes` are state
 * shared by all these methods.
 */
namespace ObriTro;

using ZENTATIA_MANAGEMENT.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.InteropServices;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

public partial class MainForm : Form
{
    // Spotting cepat: hasil index PDF (FTS5) untuk sesi yg sedang aktif.
    private bool ShowMatchPicker(DocSess ps, string term, bool includeAppLink = true, bool jump = true)
    {
        // Returns false without touching the list when the session has no match list, which is the
        // case for CAD sessions built by OpenSessionL, or when the full-text index has no page
        // containing the term.
        if (ps.Pick == null) return false;
        // Asks for at most 30 pages; only the page number of each result is used below.
        var hal = Db.PagesWithFts(ps.Doc.Id, term, 30);
        if (hal.Count == 0) return false;        // tak ada di file ini
        // item = match per kata persis di halaman (posisi dibulatkan 2 desimal), bukan per halaman
        var items = new List<(int hal, int nth)>();   // nth -1 = posisi kata tak terbaca di halaman
        // Each page yields one entry per distinct word position whose text equals the term,
        // ignoring case. Positions are rounded to 2 decimals, so hits at (10.123, 5), (10.124, 5)
        // and (40, 5) become "10.12,5" twice and "40,5" once, giving 2 entries.
        foreach (var (h, _) in hal)
        {
            int cnt = 0;
            try
            {
                var koor = PdfTextMap.Words(ps.Doc.Path, h, 1, 1)
                    .Where(w => string.Equals(w.text, term, StringComparison.OrdinalIgnoreCase))
                    .Select(w => Math.Round(w.r.X, 2) + "," + Math.Round(w.r.Y, 2))
                    .Distinct().Count();
                if (koor > 0) cnt = koor;
            }
            catch { }
            // A page the index found but where word matching found nothing still gets one entry
            // with nth -1, so it is listed as "hal N" without an ordinal.
            for (int i = 0; i < Math.Max(1, cnt); i++)
                items.Add((h, cnt > 0 ? i : -1));
        }
        if (items.Count == 0) return false;
        bool isDatasheet = ps.Doc?.Type == "DATASHEET";
        // The -99 page value is a sentinel for the application-example entry. It is left out of
        // the match counts in the header and in the log.
        if (isDatasheet && includeAppLink)
            items.Add((-99, 0));                      // placeholder: contoh aplikasi di rangkaian
        ps.Pick.BeginUpdate();
        ps.Pick.Items.Clear();
        // The header takes list index 0, so the selection handler maps list index i to items[i -
        // 1].
        ps.Pick.Items.Add(term + " — " + (isDatasheet && includeAppLink ? items.Count - 1 : items.Count) + " match  (klik untuk tutup)");
        foreach (var it in items)
            ps.Pick.Items.Add(it.hal == -99 ? "  >> CONTOH APLIKASI DI RANGKAIAN" : it.nth < 0 ? "  hal " + it.hal : "  hal " + it.hal + "  ke-" + (it.nth + 1));
        // The selection handler in OpenSessionL pattern-matches this (term, items) tuple.
        ps.Pick.Tag = (term, items);
        ps.Pick.EndUpdate();
        // 22 px per row including the header, plus 6, capped at 220. For example, 5 items give 22
        // * 6 + 6 = 138, and 12 items would give 292, which is clamped to 220.
        ps.Pick.Height = Math.Min(220, 22 * (items.Count + 1) + 6);
        ps.Pick.Visible = true;
        ps.Pick.BringToFront();
        // panaskan cache untuk beberapa halaman hasil pertama
        foreach (var it in items.Where(x => x.hal != -99).Take(3))
            ps.Pv.PreloadPage(it.hal);
        // If only the sentinel existed, FirstOrDefault would return (0, 0), and page 0 suppresses
        // the jump.
        var firstKata = items.FirstOrDefault(x => x.hal != -99);
        if (jump && firstKata.hal != 0)
        {
            // lompat langsung ke match pertama
            ps.Pv.FitPage();
            ps.Pv.GoToPage(firstKata.hal);
            ps.Pv.FocusTerm(term, firstKata.nth, true);
            // Started without awaiting, so the picker returns before the translation arrives.
            TranslateTermAsync(ps, term, firstKata.hal);
        }
        _resBox?.AppendText("  -> " + ps.Doc.Name + ": " + term + " = " + (isDatasheet && includeAppLink ? items.Count - 1 : items.Count) + " match (pilih di daftar)" + Environment.NewLine);
        return true;
    }

    /// <summary>
    /// Swaps the session with the next one in its group and wraps at the end, so with three columns
    /// the last one trades places with the first. A group with fewer than two sessions is left
    /// unchanged.
    /// </summary>
    private void SwapSess(DocSess ses)   // tukar tempat dalam grid (file tetap terbuka)
    {
        var grp = ses.Grp ?? _grps[0];
        int i = grp.Ses.IndexOf(ses);
        if (grp.Ses.Count < 2) return;
        int j = (i + 1) % grp.Ses.Count;
        (grp.Ses[i], grp.Ses[j]) = (grp.Ses[j], grp.Ses[i]);
        // Clears any maximized column so every column shows again after the relayout.
        if (grp.MaxIdx >= 0) grp.MaxIdx = -1;
        Relayout(grp);
        SetActiveCtx(ses);
    }
    /// <summary>
    /// Puts doc next to target in a combine tab, opening doc first if no session shows it yet.
    /// </summary>
    private void CombineInto(DocSess target, Db.DocRec doc)
    {
        if (target == null || doc == null) return;
        var src = AllSes().FirstOrDefault(x => x.Doc?.Id == doc.Id);
        if (src == null)
        {
            OpenSessionL(doc);
            // OpenSessionL can refuse because of the three-file cap, so src may still be null
            // here.
            src = _sesL.LastOrDefault(x => x.Doc?.Id == doc.Id);
            if (src == null) return;
        }
        if (src == target) { SetActiveCtx(target); return; }
        // salah satu sudah di tab combine: pindahkan yg lain ke sana
        var grp = target.Grp?.Page != null ? target.Grp : src.Grp?.Page != null ? src.Grp : null;
        if (grp != null)
        {
            // Moves whichever session is not yet in the chosen tab; if both already are, it only
            // selects the tab.
            var mv = target.Grp == grp ? src : target;
            if (mv.Grp == grp)
            {
                _tabs.SelectedTab = grp.Page;
                SetActiveCtx(mv);
                return;
            }
            // The limit of 3 matches the three columns of the combine grid.
            if (grp.Ses.Count >= 3)
            {
                MessageBox.Show(this, "Tab combine maksimal 3 file — tutup salah satu kolom dulu.", "Combine", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            MoveSess(mv, grp);
            _tabs.SelectedTab = grp.Page;
            SetActiveCtx(mv);
            return;
        }
        // tab combine baru
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.FromArgb(10, 14, 22) };
        for (int k = 0; k < 3; k++)
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 0f));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var tp = new TabPage("⇄ COMBINE " + (++_combN));
        var bar = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(14, 18, 28) };
        var g = new CombGroup { Grid = grid, Page = tp };
        var close = new Button
        {
            Text = "✕ TUTUP COMBINE — file kembali ke kolom utama",
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(255, 210, 120),
            BackColor = Color.FromArgb(30, 40, 60),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) =>
        {
            // Iterates over a copy, so the group's own list can change while its sessions are
            // moved out.
            foreach (var s in g.Ses.ToList())
                MoveSess(s, _grps[0]);
            // Tab utama dipilih sebelum tab ini dilepas: Mono gagal melepas tab terpilih yang terakhir.
            _tabs.SelectedIndex = 0;
            _tabs.TabPages.Remove(tp);
            _grps.Remove(g);
        };
        bar.Controls.Add(close);
        // The assistant button is given a delegate, so it reads the tab's documents when it is
        // used rather than at creation.
        bar.Controls.Add(AsistenUi.CreateButton(() => g.Ses.Where(x => x.Doc != null).Select(x => x.Doc), "🤖 ASISTEN SKEMA · BOARDVIEW · DATASHEET"));
        tp.Controls.Add(grid);
        tp.Controls.Add(bar);
        _grps.Add(g);
        _tabs.TabPages.Add(tp);
        MoveSess(target, g);
        MoveSess(src, g);
        _tabs.SelectedTab = tp;
        SetActiveCtx(target);
    }
    /// <summary>
    /// Detaches the embedded viewer window and kills its process, ignoring any failure, before the
    /// column is removed.
    /// </summary>
    private void CloseSess(DocSess ses)
    {
        var grp = ses.Grp ?? _grps[0];
        try { if (ses.Hwnd != IntPtr.Zero) BoardViewerLauncher.DetachChild(ses.Hwnd); } catch { }
        try { ses.Proc?.Kill(); } catch { }
        // The selected session is remembered before removal, because removing a session shifts the
        // indices in `_sesL`.
        var sel = _selSes >= 0 ? _sesL[_selSes] : null;
        KeluarkanSes(grp, ses);
        // The selected-column index follows its session; -1 when that session was the one closed.
        _selSes = sel == null ? -1 : _sesL.IndexOf(sel);
        ses.Col.Dispose();
        Relayout(grp);
        // The current document falls back to the first remaining session's document, or to null
        // when none is left.
        if (_curDoc == ses.Doc) _curDoc = AllSes().FirstOrDefault()?.Doc;
        // Only an emptied combine tab is removed; the main group has no Page and always stays.
        if (grp.Ses.Count == 0 && grp.Page != null)
        {
            if (_tabs.SelectedTab == grp.Page) _tabs.SelectedIndex = 0;   // lihat TUTUP COMBINE
            _tabs.TabPages.Remove(grp.Page);
            _grps.Remove(grp);
        }
    }
    private void OpenSessionL(Db.DocRec d)   // combine OpenSession ke banyak file
    {
        // Opening a document that already has a session only activates that column. At most three
        // sessions exist in `_sesL` at a time.
        int found = _sesL.FindIndex(x => x.Doc.Id == d.Id);
        if (found >= 0) { SetActiveCtx(_sesL[found]); return; }  // file sama: cukup aktifkan
        if (_sesL.Count >= 3)
        {
            MessageBox.Show(this, "Maksimal 3 file terbuka — tutup salah satu kolom dengan ✕.", "COMBINE", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var ses = new DocSess { Doc = d };
        ses.Pv = new PdfView { Dock = DockStyle.Fill, Visible = false };
        ses.Bv = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black, Visible = false };
        ses.BvMsg = new Label { Dock = DockStyle.Top, Height = 46, ForeColor = Color.LightGray, Text = "", Padding = new Padding(8) };
        ses.Bv.Controls.Add(ses.BvMsg);
        // Status and region events act only when this session is the selected column, so
        // background columns never write to the log or start a region query.
        ses.Pv.OnStatus += stat => { if (_selSes >= 0 && ReferenceEquals(ses, _sesL[_selSes])) _resBox?.AppendText("SCH/BRD: " + stat + Environment.NewLine); };
        ses.Pv.OnRegionAsk += req => { if (_selSes >= 0 && ReferenceEquals(ses, _sesL[_selSes])) { _srcPdf = ses.Pv; _ = RegionAskCore(req); } };
        ses.Pv.OnBuildMenu = mnu => AddContextMenu(mnu);
        ses.Pv.MouseDown += SelectByMouse;
        ses.Bv.MouseDown += SelectByMouse;
        // CAD files use the black panel that will host the board viewer, and PDFs use PdfView;
        // only one of the two is visible.
        bool isCad = BoardViewerLauncher.IsCadFile(d.Path);
        ses.Pv.Visible = !isCad;
        ses.Bv.Visible = isCad;
        if (isCad) ses.Bv.BringToFront();
        else ses.Pv.BringToFront();
        ses.Col = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 14, 22) };
        ses.Th = isCad ? null : new PdfThumbStrip { Dock = DockStyle.Left };  // thumbnail hanya untuk PDF
        ses.Col.Controls.Add(ses.Pv);
        ses.Col.Controls.Add(ses.Bv);
        if (ses.Th != null) ses.Col.Controls.Add(ses.Th);
        if (!isCad)
        {
            // bar cari (hanya PDF yg punya teks)
            var find = new Panel { Width = 250, Height = 30, BackColor = Color.FromArgb(220, 24, 32, 50) };
            var fq = new TextBox
            {
                Dock = DockStyle.Fill,
                PlaceholderText = "Cari di file ini + Enter",
                BackColor = Color.FromArgb(16, 22, 34),
                ForeColor = Color.FromArgb(220, 228, 245),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9f)
            };
            fq.KeyDown += (s, e) =>
            {
                // Only a non-blank Enter runs the search. The hits are stored on the session with
                // FindIdx 0 so JumpFind can start at the first one, and FindIdx stays -1 when
                // there are no hits.
                if (e.KeyCode == Keys.Enter && !string.IsNullOrWhiteSpace(fq.Text))
                {
                    var t = fq.Text.Trim();
                    ses.FindHits = Db.PagesWithAllFts(ses.Doc.Id, t);
                    ses.FindIdx = -1;
                    if (ses.FindHits.Count == 0)
                    {
                        MessageBox.Show(this, "Kata \"" + t + "\" tak ditemukan di file ini.", "Cari", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    { ses.FindIdx = 0; JumpFind(ses, t); }
                    // Marks the key as handled so Enter does not go on to the text box.
                    e.Handled = e.SuppressKeyPress = true;
                }
            };
            find.Controls.Add(fq);
            find.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            ses.Col.Controls.Add(find);
            find.BringToFront();
            // daftar hasil spotting: klik item untuk lompat ke kata di halamannya
            var pick = new ListBox { Width = 250, Height = 0, Visible = false, BackColor = Color.FromArgb(20, 26, 40), ForeColor = Color.FromArgb(220, 228, 245), Font = new Font("Segoe UI", 9f), BorderStyle = BorderStyle.FixedSingle, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            ses.Pick = pick;
            pick.SelectedIndexChanged += (s, e) =>
            {
                int i = pick.SelectedIndex;
                // Ignores the header row, a missing or foreign Tag, and any index past the stored
                // items.
                if (i < 1 || ses.Pick.Tag is not ValueTuple<string, List<(int hal, int nth)>> g || i - 1 >= g.Item2.Count) return;
                var (term, items) = g;
                var (hal, nth) = items[i - 1];
                // The application-example entry only preloads page 1 and leaves the list open; a
                // real match hides it.
                if (hal == -99) { ses.Pv.PreloadPage(1); return; }
                ses.Pv.FitPage();
                ses.Pv.GoToPage(hal);
                ses.Pv.FocusTerm(term, nth);
                ses.Pick.Visible = false;
            };
            if (ses.Doc.Type == "DATASHEET")
            {
                var tr = new RichTextBox
                {
                    Dock = DockStyle.Bottom,
                    ReadOnly = true,
                    WordWrap = true,
                    BackColor = Color.FromArgb(18, 24, 36),
                    ForeColor = Color.FromArgb(180, 230, 180),
                    Font = new Font("Segoe UI", 9f),
                    BorderStyle = BorderStyle.None,
                    Cursor = Cursors.Hand,
                    Text = "Terjemah istilah muncul di sini saat komponen/net dipilih..."
                };
                ses.Tr = tr;
                // The box is a quarter of the column height, clamped to 46–70 px. A 400 px column
                // gives 100, clamped to 70; a 200 px column gives 50.
                void FitTr() => tr.Height = Math.Min(70, Math.Max(46, ses.Col.Height / 4));
                // A click opens the site's query URL with the escaped document name, but only
                // while some column is selected.
                tr.Click += (s, e) => { if (_selSes >= 0) OpenWeb(WebKihongCom + "/?q=" + Uri.EscapeDataString(ses.Doc.Name)); };
                ses.Col.Resize += (s, e) => FitTr();
                ses.Col.Controls.Add(tr);
                FitTr();
            }
            ses.Col.Controls.Add(pick);
            pick.BringToFront();
            ses.Col.Resize += (s, e) => Reposition();
            // Centres the find bar horizontally, 6 px above the column's bottom edge; it is re-run
            // on every resize.
            void Reposition() => find.Location = new Point((ses.Col.ClientSize.Width - find.Width) / 2, ses.Col.ClientSize.Height - find.Height - 6);
            Reposition();
        }
        AddTabButton(ses);
        ses.Col.Controls.Add(ses.Head);
        ses.Grp = _grps[0];
        _sesL.Add(ses);
        Relayout(_grps[0]);
        // Loading is started without awaiting, so the column appears at once and fills in later.
        _ = LoadSessDoc(ses);
        if (d.Type == "DATASHEET")
        {
            var dn = IcNameOf(d);
            // Link propagation runs only when the derived IC name has at least 3 characters.
            if (dn.Length >= 3) PropagateLinks(dn, ses);
        }
        SetActiveCtx(ses);
    }
    private async Task LoadSessDoc(DocSess ses)
    {
        var d = ses.Doc;
        bool isCad = BoardViewerLauncher.IsCadFile(d.Path);
        // A PDF opens at page 1, and clicking a thumbnail moves the viewer to that page. A CAD
        // file needs the external viewer executable, found automatically or picked by the user,
        // and every failure is reported in BvMsg instead of being thrown.
        if (!isCad) { ses.Pv.LoadPdfAsync(d.Path, 1); ses.Th?.LoadPdfAsync(d.Path, p => ses.Pv.GoToPage(p)); } else
        {
            ses.BvMsg.Text = "Membuka " + d.Name + " di Board Viewer...";
            try
            {
                var exe = BoardViewerLauncher.FindExe() ?? BoardViewerLauncher.PromptPickExe(this);
                if (exe == null) { ses.BvMsg.Text = "Board Viewer tidak ditemukan — pilih exe lewat dialog."; return; }
                ses.Proc = BoardViewerLauncher.Start(d.Path, exe);
                if (ses.Proc == null) { ses.BvMsg.Text = "Board Viewer gagal dijalankan."; return; }
                // Waits up to 15 s for the viewer's main window on a worker thread, so the UI
                // stays responsive.
                var hwnd = await Task.Run(() => BoardViewerLauncher.WaitForMainWindow(ses.Proc, 15000));
                if (hwnd == IntPtr.Zero) { ses.BvMsg.Text = "Jendela Board Viewer tidak ditemukan."; return; }
                BoardViewerLauncher.EmbedChild(hwnd, ses.Bv);
                ses.Hwnd = hwnd;
                ses.BvMsg.Text = "";
                // The embedded window is shown only if this document is current or no column is
                // selected.
                if (_curDoc == ses.Doc || _selSes < 0) { _bvHwnd = hwnd; BoardViewerLauncher.SetVisible(hwnd, true); }
            }
            catch (Exception ex) { ses.BvMsg.Text = "Gagal membuka boardview: " + ex.Message; }
        }
    }
    private void UpdateNotaTitle()
    {
        // The title adds the note context when it is set, and the API prefix while the API is
        // running.
        Text = "SCHEMATIC BOARDVIEW READER BY ZENTATIA  v" + Application.ProductVersion
            + (_notaCtx == "" ? "" : "   ·   NOTA " + _notaCtx)
            + (_api.Running ? " — API " + _api.BoundPrefix : "");   // judul tetap menyebut API setelah nota berganti
    }
    // Baca konteks nota + antrean file dari proses lain; tiap file dihapus setelah dibaca
    private void DrainOpenQueue()
    {
        try
        {
            var nf = Program.NotaFile;
            if (File.Exists(nf))
            {
                // The note file is deleted right after it is read. A failed read leaves kon empty
                // and nothing changes, while "-" clears the context.
                string kon = ""; try { kon = File.ReadAllText(nf).Trim(); File.Delete(nf); } catch { }
                if (kon != "")
                {
                    BacaKonteksNota(kon == "-" ? "" : kon);
                    // Joins the service number and "brand type", skipping empty parts. For
                    // example, service "A1" with an empty brand and type "T5" gives "A1 · T5".
                    _notaCtx = string.Join(" · ", new[] { _notaServis, (_notaMerk + " " + _notaTipe).Trim() }.Where(x => x != ""));
                    if (_notaCtx == "" && kon != "-") _notaCtx = kon;  // tanpa servis: tampilkan teks konteks apa adanya
                    UpdateNotaTitle();
                    RefreshServis();
                }
            }
            var qf = Program.QueueFile;
            if (!File.Exists(qf)) return;
            string[] files;
            // The queue is deleted once read. Blank lines and paths that no longer exist are
            // skipped, and each open starts without awaiting, so several files can load at once.
            try { files = File.ReadAllLines(qf); File.Delete(qf); } catch { return; }
            foreach (var line in files.Where(l => l.Trim() != "" && File.Exists(l.Trim())))
                _ = OpenExternalAsync(line.Trim());
        }
        catch { }
    }
    private async Task OpenExternalAsync(string path)
    {
        try
        {
            // The path is compared with the database case-insensitively; an unknown path is
            // imported on a worker thread as "AUTO" and then looked up again.
            var d = Db.Docs().FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
            if (d == null)
            {
                var grup = (_notaMerk + " " + _notaTipe).Trim().ToUpperInvariant();
                // grup dari nota hanya dipakai bila ada nomor servis
                await Task.Run(() => Db.ImportFile(path, "AUTO", _notaServis == "" ? "" : grup));
                RefreshDocs();
                d = Db.Docs().FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
            }
            if (d == null) return;
            // A non-empty service key binds the document to that service before it is opened.
            var key = ServisLocal.KunciTaut(_servisSel, _notaServis, _servisIkutAms.Checked);
            if (key != "") { Db.BindServis(key, d.Id); RefreshServisDocs(); }
            await BukaDocAsync(d);
            Activate();
        }
        catch (Exception ex) { _resBox?.AppendText("Gagal membuka " + path + ": " + ex.Message + Environment.NewLine); }
    }

    private async Task BukaDocAsync(bool right = false)
    {
        var d = SelDoc();
        // Does nothing when no document is selected.
        if (d != null) await BukaDocAsync(d);
    }
    private async Task BukaDocAsync(Db.DocRec d)
    {
        if (!File.Exists(d.Path)) { _resBox?.AppendText("File tidak ditemukan: " + d.Path + Environment.NewLine); return; }
        // Zoom is reset to 1.0 before every open, and a failure to set the viewer's zoom is
        // ignored.
        _zoom = 1.0;
        try { _viewer.ZoomFactor = 1.0; } catch { }
        PasangMouseHook();
        OpenSessionL(d);
        // A PDF whose thin-text ratio is above 0.5 is queued for background OCR. Adding it to
        // `_ocrDocs` keeps it from being queued again on later opens.
        if (d.Path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !_ocrDocs.Contains(d.Id) &&
            Db.ThinTextRatio(d.Id) > 0.5)
        {
            _ocrDocs.Add(d.Id);
            _resBox?.AppendText("OCR seluruh halaman " + d.Name + " dimulai di latar belakang...");
            _ = OcrAllPagesAsync(d);
        }
    }
}
