/*
 * Runs the main window: it builds the tabbed interface, hosts PDF views and embedded boardview
 * windows, and keeps several timers and background jobs running beside the UI. Boardview and PDF
 * sessions live in `_grps`, and each group is tied either to its own tab page or to the first tab.
 * A clipboard listener turns short copied text into a question in the `_q` box. A 15 ms timer
 * drains accumulated pan offsets into wheel messages for the `_wv2Hwnd` window. A 900 ms timer
 * matches what is selected in embedded boardviews against linked PDFs. When the form closes, it
 * detaches the embedded windows before killing their processes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Data;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using ZENTATIA_MANAGEMENT.Forms;

namespace ObriTro;

public partial class MainForm : Form
{
    /// <summary>
    /// Started near the end of the constructor and stopped in FormClosing; the window title reports
    /// either its bound prefix or `LocalApi.LastError`.
    /// </summary>
    readonly LocalApi _api = new();
    ComboBox _filter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    TreeView _docs = new() { Dock = DockStyle.Fill };
    ComboBox _q = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDown, Font = new Font("Segoe UI", 10.5f), };
    TextBox _ans = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, WordWrap = true, Font = new Font("Segoe UI", 10.5f) };
    TextBox _ansId = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, WordWrap = true, Font = new Font("Segoe UI", 10.5f), ForeColor = Color.FromArgb(30, 90, 40) };
    TableLayoutPanel _ansRow = null!;
    DataGridView _cases = new() { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    Microsoft.Web.WebView2.WinForms.WebView2 _viewer = new() { Dock = DockStyle.Fill };
    TabControl _tabs = null!;
    TabPage _tabTanya = null!;
    /// <summary>
    /// `_pendX` and `_pendY` are pending scroll amounts that `_panTimer` drains in steps of 120;
    /// anything smaller than one step is carried over to the next tick.
    /// </summary>
    double _zoom = 1.0;
    bool _panning; int _panX, _panY, _accX, _accY;
    bool _handMode; Cursor _curHand = null!, _curGrab = null!;
    int _pendX, _pendY; System.Windows.Forms.Timer _panTimer = null!;
    /// <summary>
    /// Target window for the wheel messages that the pan timer sends; the messages are aimed at the
    /// current cursor position.
    /// </summary>
    IntPtr _wv2Hwnd = IntPtr.Zero;
    PictureBox _pvCrop = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(14, 18, 26) };
    PictureBox _pvMap = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(14, 18, 26) };
    Panel _mapPanel = new() { Dock = DockStyle.Top, Height = 150, Visible = false, BackColor = Color.FromArgb(14, 18, 26) };
    Panel _cropPanel = new() { Dock = DockStyle.Bottom, Height = 230, Visible = false, BackColor = Color.FromArgb(10, 14, 20) };
    /// <summary>
    /// Windows sends this message to a window only after `AddClipboardFormatListener` has
    /// registered its handle, which happens in HandleCreated.
    /// </summary>
    const int WM_CLIPBOARDUPDATE = 0x031D;

    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool AddClipboardFormatListener(IntPtr hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    /// <summary>
    /// Calls base first so normal message handling is untouched, then reacts only to clipboard
    /// updates. It acts only while this form is active, a document is open and the viewer is
    /// visible. Any exception is swallowed, because reading the clipboard can throw when another
    /// process holds it open.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != WM_CLIPBOARDUPDATE) return;
        try
        {
            if (ActiveForm != this || _curDoc == null || !_viewer.Visible) return;
            if (!Clipboard.ContainsText()) return;
            var t = Clipboard.GetText().Trim();
            // The text is trimmed before the newline check, so a copied word with a trailing line
            // break still passes. For example, "U7100" (5 characters) becomes a question, while a
            // multi-line paragraph or anything over 120 characters is ignored.
            if (t.Length < 2 || t.Length > 120 || t.Contains('\n')) return;
            _tabs.SelectedTab = _tabTanya;
            _q.Text = $"In {_curDoc.Name}: explain \"{t}\" — function, related nets/components, and normal measurement values.";
            // Selecting all the prefilled text lets the user overwrite it with one keystroke.
            _q.Focus(); _q.SelectAll();
        }
        catch { }
    }

    Panel _bvHost = new() { Dock = DockStyle.Fill, BackColor = Color.Black };
    PdfThumbStrip _thumbs = new();
    PdfView _pdfView = new() { Dock = DockStyle.Fill, Visible = false };
    PdfView _pdfViewR = new() { Dock = DockStyle.Fill, Visible = false };
    Panel _bvHostR = new() { Dock = DockStyle.Fill, BackColor = Color.Black, Visible = false };
    Label _bvMsgR = new() { Dock = DockStyle.Top, Height = 46, ForeColor = Color.LightGray, Text = "", Padding = new Padding(8) };
    System.Diagnostics.Process? _bvProcR;
    IntPtr _bvHwndR = IntPtr.Zero;
    Db.DocRec? _docR;
    bool _splitOn;
    TableLayoutPanel _split = null!;
    PdfView? _srcPdf;
    Panel _viewerR = null!;
    /// <summary>
    /// Groups of viewer sessions. A group whose Page is null belongs to tab index 0; any other
    /// group is shown only while its own page is selected.
    /// </summary>
    readonly List<CombGroup> _grps = new();
    int _combN;
    TableLayoutPanel _combine = null!;
    /// <summary>
    /// The close handler checks this list so that `_bvHwnd` is not detached a second time when it
    /// already belongs to a session here.
    /// </summary>
    readonly List<DocSess> _sesL = new();
    int _selSes = -1;
    FlowLayoutPanel _tabBar = null!;
    Panel _viewerHostL = null!;
    PdfView _pdfView0 = null!;
    Panel _bvHost0 = null!;
    Label _bvMsg0 = null!;
    string? _lastTerm;
    int _lastOcc = -1;
    PdfView _tPdf = new() { Dock = DockStyle.Fill, Visible = false };
    string? _tPdfPath;
    TextBox _resBox = null!;
    readonly HashSet<long> _ocrDocs = new();
    Label _bvMsg = new() { Dock = DockStyle.Top, Height = 46, ForeColor = Color.LightGray, Text = "", Padding = new Padding(8) };
    System.Diagnostics.Process? _bvProc;
    IntPtr _bvHwnd = IntPtr.Zero;
    Db.DocRec? _curDoc;
    TextBox _compQ = null!, _sidesQ = null!;
    string? _pendingNetTrace; int _pendingNetPage;
    TracePanel _trace = new() { Dock = DockStyle.Bottom, Height = 220, Visible = false };
    TracePanel _tTrace = null!;
    string _trailContext = null!; bool _trailJustDone;

    IntPtr _mouseHook = IntPtr.Zero;
    Win32MouseHook.HookProc? _hookProc;
    public static MainForm? Inst;
    int _maxSess = -1;
    bool _fullCombine;
    Panel _leftPanel = null!;
    System.Windows.Forms.Timer _corrT = null!;
    DateTime _corrAt = DateTime.MinValue;   // korelasi terakhir yg nyata
    /// <summary>
    /// Any correlation tick within 3000 ms of this time is skipped.
    /// </summary>
    DateTime _bvWriteAt = DateTime.MinValue;  // terakhir viewer nulis file boardview
    System.Windows.Forms.Timer _openQT = null!;
    List<string>? _initPaths;
    string _notaCtx = "";
    string _notaServis = "";
    string _notaMerk = "";
    string _notaTipe = "";
    string _notaJenis = "";
    readonly DataGridView _gridMasuk = GridServis();
    readonly DataGridView _gridAnalisa = GridServis();
    readonly DataGridView _gridPengerjaan = GridServis();
    readonly TabControl _tahapTabs = new() { Dock = DockStyle.Fill };
    readonly DataGridView _servisDocs = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        MultiSelect = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };
    readonly Label _servisInfo = new() { Dock = DockStyle.Top, Height = 22, AutoEllipsis = true, Padding = new Padding(6, 4, 0, 0), ForeColor = Color.FromArgb(255, 210, 120), Font = new Font("Segoe UI", 9f, FontStyle.Bold), Text = "Servis" };
    readonly Label _servisDocsInfo = new() { Dock = DockStyle.Top, Height = 20, AutoEllipsis = true, Padding = new Padding(6, 3, 0, 0), ForeColor = Color.FromArgb(150, 160, 180), Text = "" };
    readonly CheckBox _servisExact = new() { Text = "hanya yang pasti", AutoSize = true, Padding = new Padding(6, 8, 0, 0) };
    readonly CheckBox _servisIkutAms = new() { Text = "IKUT AMS", AutoSize = true, Checked = true, Padding = new Padding(0, 8, 0, 0) };
    ServisBuka? _servisSel;

    /// <summary>
    /// Delegates with null; the main constructor turns that into an empty path list.
    /// </summary>
    public MainForm() : this(null) { }
    public MainForm(List<string>? initialPaths)
    {
        // The static instance always points at the most recently constructed form.
        Inst = this;
        UpdateNotaTitle();
        Width = 1000; Height = 700; StartPosition = FormStartPosition.CenterScreen;
        var tabs = _tabs = new TabControl { Dock = DockStyle.Fill };
        // If tab 0 is chosen while the first group has no sessions, the selection is redirected to
        // the first group that has a page and at least one session. The redirect uses BeginInvoke,
        // so it runs after the current selection change finishes. Otherwise, every embedded
        // boardview window is shown or hidden to match the selected tab, because those windows
        // belong to other processes and do not follow the tab control on their own.
        tabs.SelectedIndexChanged += (_, _) =>
        {
            if (_tabs.SelectedIndex == 0 && _grps.Count > 0 && _grps[0].Ses.Count == 0)
            {
                var src = _grps.FirstOrDefault(x => x.Page != null && x.Ses.Count > 0);
                if (src != null)
                {
                    BeginInvoke(new Action(() => { if (_tabs.SelectedTab != src.Page) _tabs.SelectedTab = src.Page!; }));
                    return;
                }
            }
            foreach (var g in _grps)
            {
                bool vis = g.Page == null ? _tabs.SelectedIndex == 0 : _tabs.SelectedTab == g.Page;
                foreach (var x in g.Ses)
                {
                    if (x.Hwnd == IntPtr.Zero) continue;
                    try { BoardViewerLauncher.SetVisible(x.Hwnd, vis); } catch { }
                }
            }
        };
        tabs.TabPages.Add(Knowledge());
        tabs.TabPages.Add(ServisTab());
        tabs.TabPages.Add(Tanya());
        tabs.TabPages.Add(Pengaturan());
        Controls.Add(tabs);
        // Each tick sends whole 120-unit wheel steps and keeps the remainder. For example, a
        // `_pendY` of 250 sends a single vertical wheel of 240 and keeps 10, and a `_pendY` of
        // -130 sends -120 and keeps -10.
        _panTimer = new System.Windows.Forms.Timer { Interval = 15 };
        _panTimer.Tick += (_, _) => {
            int y = _pendY, x = _pendX; int dy = 0, dx = 0;
            while (y >= 120) { dy += 120; y -= 120; }
            while (y <= -120) { dy -= 120; y += 120; }
            while (x >= 120) { dx += 120; x -= 120; }
            while (x <= -120) { dx -= 120; x += 120; }
            _pendY = y; _pendX = x;
            var sp = Cursor.Position;
            if (dy != 0) Win32MouseHook.WheelTo(_wv2Hwnd, dy, sp);
            if (dx != 0) Win32MouseHook.WheelTo(_wv2Hwnd, dx, sp, horizontal: true);
        };
        _panTimer.Start();
        // The tick needs at least one embedded boardview window and at least one linked, non-CAD
        // document; otherwise it does nothing.
        _corrT = new System.Windows.Forms.Timer { Interval = 900 };
        _corrT.Tick += async (_, _) =>
        {
            var bvs = AllSes().Where(x => x.Hwnd != IntPtr.Zero).ToList();
            var pdfs = AllSes().Where(x => x.Link && x.Doc != null
                && !BoardViewerLauncher.IsCadFile(x.Doc!.Path)).ToList();
            if (bvs.Count == 0 || pdfs.Count == 0) return;
            // viewer lagi nulis file boardview (zoom/resize/pan = write 0x3D beruntun)
            // → snapshot sisi MEMBIAS ke komponen di bawah area yg di-zoom → tiap jeda 900ms = KORELASI palsu
            if ((DateTime.Now - _bvWriteAt).TotalMilliseconds < 3000) return;
            foreach (var bv in bvs)
            {
                string txt;
                // The selection is read on a worker thread so the UI does not stall. A failed read
                // skips that viewer, and a null first item becomes an empty string.
                try { txt = (await Task.Run(() => BoardViewerLauncher.TryReadSelectionBoth(bv.Hwnd))).Item1 ?? ""; } catch { continue; }
                // Candidates are 1–4 uppercase letters, then 1–6 digits, then an optional letter,
                // for example "U7100" or "PQ501A". Duplicates are dropped before the candidates
                // are joined into a signature.
                var cands = System.Text.RegularExpressions.Regex.Matches(txt, @"\b[A-Z]{1,4}\d{1,6}[A-Z]?\b").Select(m => m.Value).Distinct().ToList();
                if (cands.Count == 0) continue;
                var sig = string.Join("|", cands);
                // A new signature only arms the counter at 1. The same signature on the next tick
                // raises it to 2 and lets it through, so a selection has to hold for about 900 ms.
                // LastCorr then stops the same selection from being reported again.
                if (sig != bv.PendSig) { bv.PendSig = sig; bv.PendN = 1; continue; }
                if (++bv.PendN < 2) continue;           // stabil 2 siklus berturut
                if (sig == bv.LastCorr) continue;       // udah ditampilin
                _corrAt = DateTime.Now; bv.LastCorr = sig;
                _resBox?.AppendText("KORELASI BV: " + txt + " -> " + sig + Environment.NewLine);
                // Every linked PDF is tried. A datasheet is used only when one candidate equals
                // its IC name, ignoring case.
                foreach (var ps in pdfs)
                {
                    if (ps.Doc!.Type == "DATASHEET")
                    {
                        var ic = IcNameOf(ps.Doc);      // IC nyata, bukan nomor halaman
                        if (!cands.Any(c => string.Equals(c, ic, StringComparison.OrdinalIgnoreCase))) continue;
                    }
                    bool foundAny = false;
                    // Tries each candidate and each of its name variants, and stops at the first
                    // one `ShowMatchPicker` accepts.
                    foreach (var c in cands)
                    {
                        foreach (var cx in BoardViewerLauncher.NamaVarian(c))
                            try { if (ShowMatchPicker(ps, cx, true, true)) { foundAny = true; break; } } catch { }
                        if (foundAny) break;
                    }
                    if (!foundAny)
                    {
                        // per-file: nunjukin "0 match" di tab LAIN → orang ngira file ini
                        // gak punya komponen itu. kasih alasannya sekalian + cek kecocokan nama vs boardview-nya
                        var kc = await KecocokanNamaAsync(bv.Doc!.Id, ps.Doc.Id);
                        var nm = cands[0] + " — 0 match";
                        // Integer percentage: 139 found out of 200 gives 13900/200 = 69, which is
                        // below 70, so the hint about a different board variant is added. If Total
                        // is 0, the division is never reached.
                        if (kc.Total > 0 && kc.Found * 100 / kc.Total < 70)
                            nm += " | cuma " + kc.Found + "/" + kc.Total + " nama boardview ada di " + ps.Doc.Name + " — kemungkinan berkasnya beda varian papan";
                        _resBox?.AppendText("  -> " + nm + " di " + ps.Doc.Name + Environment.NewLine);
                        if (ps.Pick != null)
                        {
                            // Shows one entry with a null Tag, so that entry carries no match
                            // data.
                            ps.Pick.BeginUpdate(); ps.Pick.Items.Clear();
                            ps.Pick.Items.Add(nm + "  (klik untuk tutup)");
                            ps.Pick.EndUpdate(); ps.Pick.Tag = null; ps.Pick.Height = 28; ps.Pick.Visible = true; ps.Pick.BringToFront();
                        }
                    }
                }
            }
        };
        _corrT.Start();
        // A null argument becomes an empty list.
        _initPaths = initialPaths ?? new List<string>();
        _openQT = new System.Windows.Forms.Timer { Interval = 1200 };
        // The first tick fires after 1200 ms and then slows the timer to 1500 ms. The startup
        // paths are taken and set to null on that first tick, so they are opened only once, while
        // the open queue is drained on every tick.
        _openQT.Tick += (_, _) =>
        {
            _openQT.Interval = 1500;     // begitu viewer aktif, poll santai aja
            DrainOpenQueue();
            if (_initPaths != null) { var ip = _initPaths; _initPaths = null; if (ip.Count > 0) _ = OpenPathsAsync(ip); }
        };
        _openQT.Start();
        Shown += async (_, _) =>
        {
            // The update check runs 2.5 s after the form is shown and is skipped if the form has
            // been disposed by then.
            await Task.Delay(2500);
            if (IsDisposed) return;
            await Updater.CekDanTanyaAsync(this);
        };
        // sinkron kursi & akses: dulu cuma jalan waktu login — kuota yg berubah di server
        // nggak kerefresh kecuali user login ulang
        _ = Task.Delay(4000).ContinueWith(async _ =>
        {
            try
            {
                // About four seconds after start, seats are synced. If that succeeds and an email
                // is set, the user is signed in again silently so access data is refreshed. Any
                // failure is swallowed.
                var r = await AiSeats.Sinkron();
                if (r.Ok && AiAccess.Email != "") AiAccess.Masuk(AiAccess.Email, senyap: true);
            }
            catch { }
        });
        // Registering here, once the handle exists, is paired with the removal in FormClosing.
        HandleCreated += (_, _) => AddClipboardFormatListener(Handle);
        // The API and the mouse hook are stopped first. Each session's embed is then detached
        // before its process is killed, and each step has its own try block so one failure does
        // not stop the rest.
        FormClosing += (_, _) => {
            try { RemoveClipboardFormatListener(Handle); } catch { }
            _api.Stop();
            try { if (_mouseHook != IntPtr.Zero) Win32MouseHook.Unhook(_mouseHook); } catch { }
            // detach semua embed dulu, baru prosesnya ditutup — tak ada jendela CAD nyasar yg tertinggal
            foreach (var s in AllSes())
            {
                try { if (s.Hwnd != IntPtr.Zero) BoardViewerLauncher.DetachChild(s.Hwnd); } catch { }
                try { s.Proc?.Kill(); } catch { }
            }
            // The standalone `_bvHwnd` is detached only if no session owns it, and `_bvProc` is
            // killed separately.
            try { if (_bvHwnd != IntPtr.Zero && !_sesL.Any(x => x.Hwnd == _bvHwnd)) BoardViewerLauncher.DetachChild(_bvHwnd); } catch { }
            try { _bvProc?.Kill(); } catch { }
            LinkForm.TutupSemua();
        };
        // yg terakhir ditutup = main form, bukan cuma LinkForm → exit, jangan nyisain proses
        FormClosed += (_, _) => { try { Application.Exit(); } catch { } };
        // Acts only for the current document, only when it is not a CAD file and only while the
        // PDF view is visible. It jumps to the first full-text hit (limit 1), if there is one, and
        // then focuses the term with occurrence -1.
        _trace.OnNodePick = (did, what) =>
        {
            if (_curDoc == null || did != _curDoc.Id) return;
            if (BoardViewerLauncher.IsCadFile(_curDoc.Path)) return;
            if (!_pdfView.Visible) return;                        // buka PDF-nya dulu, node ikut nyala
            var pgs = Db.PagesWithFts(did, what, 1);
            if (pgs.Count > 0) _pdfView.GoToPage(pgs[0].Page);
            _pdfView.FocusTerm(what, -1, protect: false);
        };
        // Jumps to the exact page and occurrence that the trace panel supplies, under the same
        // current-document and visibility checks.
        _trace.OnPickPage = (did, what, pg, occ) =>
        {
            if (_curDoc == null || did != _curDoc.Id || !_pdfView.Visible) return;
            _pdfView.GoToPage(pg); _pdfView.FocusTerm(what, occ, protect: false);
        };
        // Looks the document up by the trace panel's DocId and opens a `TraceAllForm`, passing
        // whether the file is a CAD file; an unknown id does nothing.
        _trace.OnTraceAll += comp =>
        {
            var d = Db.Docs().FirstOrDefault(x => x.Id == _trace.DocId);
            if (d != null) new TraceAllForm(d.Id, comp, BoardViewerLauncher.IsCadFile(d.Path), d.Name).Show();
        };
        _trace.OnAskComp = comp =>
        {
            _tabs.SelectedTab = _tabTanya;
            _q.Text = $"In {_curDoc?.Name ?? "the boardview"}: explain component {comp} — function, connected nets, and normal measurement points.";
            _q.Focus(); _q.SelectAll();
        };
        // The trail is stored and flagged as just finished. The prompt is placed in `_q` before
        // `AskNow` is called, and the box is cleared only after `AskNow` returns.
        _trace.OnPathReady = trail =>
        {
            _trailContext = trail;
            _trailJustDone = true;            // orang yg ngeklik hasil lengkap = bukti ril, bukan korelasi warna
            _tabs.SelectedTab = _tabTanya;
            _q.Text = $"Analyze this exploration trail on the boardview:\n{trail}\nWhat circuit/signal path is this, what is its role, and which section would most likely cause a symptom if faulty?";
            AskNow();
            _q.Text = "";
            _q.Focus();
        };
        // A start failure is swallowed; the title line that follows shows the error text instead.
        try { _api.Start(); } catch { }
        Text += " — API " + (_api.Running ? _api.BoundPrefix : "GAGAL: " + LocalApi.LastError);
        // Normalizing pages and indexing netlists run in the background. Their results reach the
        // log through the UI thread's context because the text box belongs to the UI thread; unlike
        // BeginInvoke, it posts before the form's handle exists.
        var ui = SynchronizationContext.Current;
        // Page-text normalization runs off the UI thread, and a log line is posted only when at
        // least one page changed.
        Task.Run(() =>
        {
            int nf = Db.NormalizePagesOnce();
            if (nf > 0) ui.Post(_ => _resBox?.AppendText($"Perbaikan teks halaman: {nf} halaman dinormalisasi.\r\n"), null);
        });
        // Indexes every boardview document that is not indexed yet. Brdout files go through
        // `AsistenBrd`; other files have their netlist built from the parser's full text. A
        // failure on one document is caught, so the loop moves on to the next.
        Task.Run(() =>
        {
            foreach (var d in Db.Docs("BOARDVIEW"))
            {
                try
                {
                    if (AsistenBrd.Indexed(d.Id)) continue;
                    int n = AsistenBrd.IsBrdout(d.Path) ? AsistenBrd.Index(d.Id, d.Path) : Db.IndexNetlist(d.Id, BoardviewParser.ExtractFullText(d.Path));
                    if (n > 0) ui.Post(_ => _resBox?.AppendText($"Netlist {d.Name}: {n} pin terindeks — jalur bisa ditanyakan ke asisten.\r\n"), null);
                }
                catch { }
            }
        });
        // The lists are filled last, after every tab and control has been built.
        RefreshDocs(); RefreshCases();
    }

    /// <summary>
    /// Flattens all groups into one sequence; it is lazy, so each call reflects the current groups.
    /// </summary>
    IEnumerable<DocSess> AllSes() => _grps.SelectMany(g => g.Ses);

    static FlowLayoutPanel Bar() => new() { Dock = DockStyle.Top, Height = 36 };

    /// <summary>
    /// Builds an auto-sized button with the handler already attached.
    /// </summary>
    static Button Btn(string t, EventHandler h)
    {
        var b = new Button { Text = t, AutoSize = true };
        b.Click += h;
        return b;
    }
}
