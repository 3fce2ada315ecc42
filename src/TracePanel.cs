/*
 * Shows the connections of one schematic component or net as a tree, and lets the user walk from
 * part to net to part. ShowComp builds the tree from stored netlist rows in Db. ShowCompPdf builds
 * it from rendered PDF pages and word positions. ShowNetPdf and ShowCompNets list the pages and
 * occurrences where a net name appears. Before a pushed navigation, each view records the previous
 * (doc, item, mode) on a history stack for the back button, and bumps a generation counter so the
 * async PDF view can tell it was replaced. Node Tags carry "C:", "N:" or "P:" prefixes that the
 * mouse handlers parse, and results leave the panel through the public callback fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObriTro;

/// Panel "Pelacak Jalur": menelusuri konektivitas schematic DALAM aplikasi (tanpa
/// service luar/ngrok). Klik komponen pemicu -> tampil pin + net-nya; klik net ->
/// komponen-komponen lain di net itu; transitif sampai n level.

public sealed class TracePanel : Panel
{
    private readonly Label _title;
    private readonly TreeView _tree;
    private readonly Button _back;
    /// <summary>
    /// Each entry is the view that was on screen before a pushed navigation. The back button
    /// replays it with push:false, so replaying never pushes it again.
    /// </summary>
    private readonly Stack<(long doc, string comp, int mode)> _hist = new();
    /// <summary>
    /// Components the user has followed, in order. Only ResetTrail clears it, and TrailText renders
    /// it.
    /// </summary>
    private readonly List<(long doc, string comp)> _trail = new();
    /// <summary>
    /// Starts disabled and is enabled only by ShowComp and ShowCompPdf, so it stays off until one
    /// of them has shown a component.
    /// </summary>
    private Button _traceAll;
    private long _docId;
    /// <summary>
    /// Null until the first view is shown. History pushes, Redraw and the full-trace button all
    /// check it before using it.
    /// </summary>
    private string? _cur;
    private int _mode, _gen;   // tampilan _cur: 0 = netlist, 1 = komponen PDF, 2 = net PDF; _gen = nomor tampilan
    public long DocId => _docId;

    public Action<string>? OnAskComp;          // minta buka panel pemicu untuk comp
    public Action<string>? OnTraceAll;
    public Action<long, string>? OnNodePick;   // label pemicu komp/net pada pohon
    public Action<string>? OnPathReady;        // jalur 5-komp: spek IPC ke browser
    public Action<string>? OnSidesReady;       // sisi=net teramati: info panel 3D
    /// <summary>
    /// The occurrence is -1 for a page node and a 0-based index for its occurrence children, as
    /// encoded in the "P:" tags.
    /// </summary>
    public Action<long, string, int, int>? OnPickPage; // docId, term, halaman(1-based), kemunculan

    public TracePanel()
    {
        BackColor = Color.FromArgb(14, 18, 28);
        var bar = new Panel { Dock = DockStyle.Top, Height = 30 };
        _back = new Button { Text = "« KEMBALI", Dock = DockStyle.Left, Width = 110,
            ForeColor = Color.Black, BackColor = Color.FromArgb(230, 230, 235),
            Font = new Font("Segoe UI", 9, FontStyle.Bold), Enabled = false };
        // ShowNetPdf, ShowCompPdf and ShowComp all recompute _back.Enabled from the stack, so
        // popping the last entry disables the button.
        _back.Click += (_, _) => { if (_hist.Count == 0) return; var p = _hist.Pop();
            if (p.mode == 2) ShowNetPdf(p.doc, p.comp, push: false); else if (p.mode == 1) ShowCompPdf(p.doc, p.comp, push: false); else ShowComp(p.doc, p.comp, push: false); };
        _title = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(255, 210, 120),
            Font = new Font("Segoe UI", 10, FontStyle.Bold), Text = "JALUR — klik = lihat posisi komponen di dokumen, 2x klik = telusuri jalur",
            Padding = new Padding(8, 6, 0, 0) };
        var all = new Button { Text = "JALUR PENUH", Dock = DockStyle.Right, Width = 105,
            ForeColor = Color.Black, BackColor = Color.FromArgb(140, 200, 255),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Enabled = false };
        all.Click += (_, _) => { if (_cur != null) OnTraceAll?.Invoke(_cur); };
        _traceAll = all;
        // The Fill title is added first, which puts it in front of the two side-docked buttons, so
        // it takes only the width they leave.
        bar.Controls.Add(_title); bar.Controls.Add(_back); bar.Controls.Add(all);
        _tree = new TreeView { Dock = DockStyle.Fill, BackColor = Color.FromArgb(20, 26, 40),
            ForeColor = Color.FromArgb(205, 220, 245), Font = new Font("Consolas", 11),
            ShowNodeToolTips = true, ItemHeight = 24 };
        // A single click never changes the view; it only reports the node. Nodes without a string
        // Tag, such as placeholder lines and the grey extra-net leaves, are ignored.
        _tree.NodeMouseClick += (_, e) => {
            if (e.Node.Tag is not string kind) return;
            if (kind.StartsWith("P:")) { // halaman cocok istilah: P:<halaman>:<k>:<term>
                // The split has a limit of 3 so the term keeps any colons, e.g. "P:12:-1:VCC"
                // gives ["12","-1","VCC"]. If the numbers fail to parse, the else-if chain ends
                // and nothing is raised.
                var pp = kind[2..].Split(':', 3);
                if (pp.Length == 3 && int.TryParse(pp[0], out int pg) && int.TryParse(pp[1], out int k)) {
                    OnPickPage?.Invoke(_docId, pp[2], pg, k); // k = kemunculan (posisi tampil)
                    return;
                }
            }
            else if (kind.StartsWith("N:")) { OnNodePick?.Invoke(_docId, kind[2..]); return; }
            else if (kind.StartsWith("C:")) OnNodePick?.Invoke(_docId, kind[2..]);
        };
        _tree.NodeMouseDoubleClick += (_, e) => {
            if (e.Node.Tag is string kind) {
                // Only component nodes navigate. The view type follows _pdfMode, that is,
                // whichever kind of view was shown last.
                if (kind.StartsWith("C:")) {
                    var k = kind[2..];
                    _trail.Add((_docId, k));   // sebelum tampil: ShowComp/ShowCompPdf hanya mengisi jejak kosong
                    if (_pdfMode) ShowCompPdf(_docId, k);
                    else ShowComp(_docId, k);
                    // This fires only when the trail reaches exactly five entries, so later
                    // double-clicks extend the trail without raising OnPathReady again until
                    // ResetTrail clears it. The first entry comes from the push in ShowComp or
                    // ShowCompPdf while the trail is empty, or from the add above.
                    if (_trail.Count == 5) OnPathReady?.Invoke(TrailText());
                    OnAskComp?.Invoke(k);
                }
            }
        };
        Controls.Add(_tree);
        Controls.Add(bar);
    }

    /// <summary>
    /// Builds one line from the trail: each component with its stored value, joined to the next by
    /// up to two nets both parts share, or "?" when they share none. Example: "R1 [10k] —VCC→ C5".
    /// Db is queried on every call.
    /// </summary>
    public string TrailText()
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < _trail.Count; i++) {
            var (d, c) = _trail[i];
            var ci = Db.GetComp(d, c);
            sb.Append(c + (ci != null && ci.Val.Length > 0 ? " [" + ci.Val + "]" : ""));
            if (i + 1 < _trail.Count) {
                var c2 = _trail[i + 1].comp;
                var sn = Db.NetsOfPart(d, c).Select(x => x.Net).Intersect(Db.NetsOfPart(d, c2).Select(x => x.Net))
                    .Take(2).ToList();
                sb.Append(" —" + (sn.Count > 0 ? string.Join("/", sn) : "?") + "→ ");
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// The tree itself is left as it is. Clearing the history also means the back button has
    /// nothing to replay.
    /// </summary>
    public void ResetTrail() { _trail.Clear(); _hist.Clear(); _back.Enabled = false; }
    /// Telusur ulang komponen yang tampil. Sisi dari kotak Sisi ("kiri=NET; kanan=?") disimpan sebagai
    /// koreksi "KOMP:"+komp (dibaca ShowCompPdf); kotak kosong menghapus koreksi → deteksi ulang.
    public void Redraw(string sides)
    {
        if (_cur == null) return;
        if (!_pdfMode) { ShowComp(_docId, _cur, push: false); return; }
        Db.SetTreeFixes(_docId, "KOMP:" + _cur, sides.Split(';').Select(s => s.Trim().TrimEnd('?').TrimEnd('=').Replace(" ", ""))
            .Where(s => s != "").ToList());
        ShowCompPdf(_docId, _cur, push: false);
    }

    // mode KOMPONEN dari schematic PDF: temukan halaman terkait komponen (kata
    // istilah utuh di teks halaman), sisi termodelkan dideteksi pada POSISI TEKS
    // komponen tsb, lalu kabel di tiap sisi diikuti ke net-nya (skema teks).
    private bool _pdfMode;
    /// <summary>
    /// This is async void, so callers cannot await it or see its exceptions. The tree stays inside
    /// BeginUpdate across every page render await until EndUpdate at the end, or until a render
    /// returns after a later view began, which ends this one there.
    /// </summary>
    public async void ShowCompPdf(long docId, string comp, bool push = true)
    {
        _pdfMode = true;
        if (push && _cur != null) _hist.Push((_docId, _cur, _mode));
        // Seeds the trail only when it is empty, so a double-click that already added this
        // component is not counted twice.
        if (push && _trail.Count == 0) _trail.Add((docId, comp));
        _back.Enabled = _hist.Count > 0; _traceAll.Enabled = true;
        // gen is this call's ticket. Any later Show call increments _gen, and every check after an
        // await then abandons this view.
        _docId = docId; _cur = comp; _mode = 1; int gen = ++_gen;
        _tree.BeginUpdate(); _tree.Nodes.Clear();
        var root = _tree.Nodes.Add(comp + "   (aproksimasi teks halaman)");
        root.Tag = "C:" + comp;
        root.NodeFont = new Font(_tree.Font, FontStyle.Bold); root.ForeColor = Color.FromArgb(120, 255, 160);
        var pages = Db.PagesWithFts(docId, comp, 8);
        var d = Db.GetDoc(docId);
        // Caches each page per call, null bitmaps included, so pages reached again through several
        // nets are rendered and read only once. Words are requested at the bitmap's pixel size, so
        // their rectangles share the bitmap's coordinates.
        var pageCache = new Dictionary<int, (Bitmap?, List<(string t, RectangleF r)>)>();
        async Task<(Bitmap?, List<(string t, RectangleF r)>)> LoadPage(int pg)
        {
            if (pageCache.TryGetValue(pg, out var hit)) return hit;
            Bitmap? bmp = d != null ? await PdfRegion.RenderPageAsync(d.Path, pg, 1600) : null;
            var words = d != null && bmp != null ? PdfTextMap.Words(d.Path, pg, bmp.Width, bmp.Height) : new List<(string t, RectangleF r)>();
            var res = (bmp, words);
            pageCache[pg] = res;
            return res;
        }
        // Selesai atau tergantikan tampilan lain: akhiri BeginUpdate di atas, buang gambar halaman.
        void Lepas() { _tree.EndUpdate(); foreach (var (b, _) in pageCache.Values) b?.Dispose(); }
        foreach (var (pg, _) in pages) {
            var pgNode = root.Nodes.Add("hal " + pg);
            pgNode.ForeColor = Color.FromArgb(255, 210, 120);
            pgNode.Tag = "N:" + comp;
            var (bmpP, wordsP) = await LoadPage(pg);
            // Checked after every await, because another view may have cleared and refilled the
            // tree while the page loaded.
            if (gen != _gen) { Lepas(); return; }
            if (bmpP == null || wordsP.Count == 0) { pgNode.Nodes.Add("(halaman gambar tanpa teks)"); pgNode.Expand(); continue; }
            // d is non-null here because bmpP is only non-null when d was.
            var ctrOpt = PdfTextMap.FindTerm(d!.Path, pg, comp, bmpP.Width, bmpP.Height);
            if (ctrOpt == null) { pgNode.Nodes.Add("(komponen tak terpetakan di halaman ini)"); pgNode.Expand(); continue; }
            // Only fixes keyed to this component whose third field is 1 are used. When any exist,
            // image detection is skipped and each "side=net" string becomes a wire whose net is
            // null if it has no "=".
            var ovr = Db.TreeFixes(docId).Where(f => f.Item1 == "KOMP:" + comp && f.Item3 == 1).Select(f => f.Item2).ToList();
            List<WireTrace.Wire> wires;
            if (ovr.Count > 0) {
                wires = ovr.Select(mm => { var t = mm.Split('='); return new WireTrace.Wire {
                    Side = t[0], Net = t.Length > 1 ? t[1] : null }; }).ToList();
            } else {
                // The wire tracer receives as candidate labels only the page words that pass
                // IsNetName.
                var pinNames = wordsP.Where(w => IsNetName(w.t)).ToList();
                wires = WireTrace.Nets(bmpP, ctrOpt.Value, pinNames);
            }
            // Raised once for every page that gets this far, so a listener sees each page's sides
            // in turn.
            OnSidesReady?.Invoke(string.Join(";  ", wires.Select(w => w.Side + "=" + (w.Net ?? "?"))));
            if (wires.Count == 0) pgNode.Nodes.Add("(tak ada kabel terdeteksi)");
            foreach (var wire in wires) {
                var netNode = pgNode.Nodes.Add(wire.Net == null ? $"sisi {wire.Side} → (kawat tanpa label)"
                    : $"sisi {wire.Side} {(wire.Estimated ? "≈" : "→")} {wire.Net}");
                netNode.ForeColor = Color.FromArgb(150, 230, 180);
                // A wire without a label gets no Tag, so clicking it does nothing and it has no
                // children.
                if (wire.Net == null) continue;
                netNode.Tag = "N:" + wire.Net; netNode.NodeFont = new Font(_tree.Font, FontStyle.Bold);
                var netPages = Db.PagesWithFts(docId, wire.Net, 8);
                foreach (var (pn2, _) in netPages) {
                    var (bmp, words) = await LoadPage(pn2);
                    if (gen != _gen) { Lepas(); return; }
                    if (bmp == null) continue;
                    // Component candidates on the net's page are the words that look like
                    // reference designators. Up to four exact occurrences of the net label are
                    // traced, and the current component is excluded.
                    var comps = words.Where(z => PdfCompRx.IsMatch(z.t)).ToList();
                    foreach (var (_, np) in words.Where(z => z.t == wire.Net).Take(4)) {
                        foreach (var c3 in WireTrace.CompsOnWire(bmp, np, comps, comp)) {
                            var cn = netNode.Nodes.Add($"{c3}   (hal {pn2})"); cn.Tag = "C:" + c3; cn.ForeColor = Color.FromArgb(140, 200, 255);
                        }
                    }
                }
                if (netNode.Nodes.Count == 0) netNode.Nodes.Add("(ujung — tak ada komponen lain di dekat net ini)").ForeColor = Color.FromArgb(120, 120, 130);
                netNode.Expand();
            }
            pgNode.Expand();
        }
        if (pages.Count == 0) root.Nodes.Add("(istilah tidak ditemukan sebagai teks — mungkin gambar; coba OCR TAMPILAN)");
        if (_tree.Nodes.Count > 0) _tree.Nodes[0].Expand();
        // Reached only when the view was not superseded, ending the update and disposing the
        // cached bitmaps.
        Lepas();
        _title.Text = "JALUR: " + comp + " — telusur net schematic";
        OnNodePick?.Invoke(docId, comp);
    }
    private static readonly System.Text.RegularExpressions.Regex PdfNetRx =
        new(@"\b(?:\+|-)?[A-Z][A-Z0-9_]{4,}(?:_[A-Z0-9]{2,})*\b",
            System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Whole-word designator: a listed prefix followed by 1 to 6 digits. "R12" and "TP3" match,
    /// while "U12A" and "R1234567" do not, because a letter or a seventh digit follows with no word
    /// boundary.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PdfCompRx =
        new(@"\b(?:R|C|L|U|Q|D|J|P|K|X|Y|Z|N|F|FL|FU|TP|PL|PC|PU|PR|CH|VR|RT|TH|BT)\d{1,6}\b",
            System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Case-insensitive, so "Sheet" is rejected as well as "SHEET".
    /// </summary>
    private static readonly HashSet<string> PdfStop = new(StringComparer.OrdinalIgnoreCase)
    { "SIGNAL", "ROUTE", "ATTRIBUTE", "COMPONENT", "TESTPIN", "PADSTACK", "LAYER", "SHAPE", "DEVICE", "PLACE", "ROTATION", "BOTTOM", "VALUE", "TECHNOLOGY", "PACKAGE", "COMP_DEVICE_TYPE", "COMP_PACKAGE", "SHEET", "TITLE", "SCALE", "DRAWN", "REV" };
    internal static PointF Center(RectangleF r) => new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
    // nama net termodelkan fisik: berspasi-bawah kapital, mengandung huruf, BUKAN
    // penomoran komponen (R/C/U + angka) dan bukan kata dokumen umum
    internal static bool IsNetName(string t) => t.Length >= 3 && t.Length <= 40 && t.Any(char.IsLetter)
        && !PdfCompRx.IsMatch(t) && !PdfStop.Contains(t) && t.All(c => char.IsUpper(c) || char.IsDigit(c) || "_+-#@![]".Contains(c));

    /// <summary>
    /// Runs synchronously and leaves the trail and the full-trace button alone. For each page, it
    /// counts distinct positions of words equal to the net, ignoring case.
    /// </summary>
    public void ShowNetPdf(long docId, string net, bool push = true)
    {
        _pdfMode = true;
        if (push && _cur != null) _hist.Push((_docId, _cur, _mode));
        // Incrementing _gen makes a ShowCompPdf still in progress abandon at its next check.
        _docId = docId; _cur = net; _mode = 2; _gen++; _back.Enabled = _hist.Count > 0;
        _title.Text = "JALUR: " + net + " — menelusuri...";
        _tree.BeginUpdate(); _tree.Nodes.Clear();
        var root = _tree.Nodes.Add(net + "   (nama jalur)");
        root.Tag = "N:" + net; root.NodeFont = new Font(_tree.Font, FontStyle.Bold);
        root.ForeColor = Color.FromArgb(150, 230, 180);
        var d = Db.GetDoc(docId);
        var pages = Db.PagesWithFts(docId, net, 30);
        int total = 0;
        foreach (var (pg, term) in pages) {
            int c = 0;
            if (d != null) try {
                // Coordinates are rounded to two decimals so duplicate words at one spot count
                // once, e.g. (0.123,0.456) and (0.1234,0.4561) both give "0.12,0.46". A failure
                // while reading leaves the count at 0, and the page is skipped.
                c = PdfTextMap.Words(d.Path, pg, 1, 1).Where(w => string.Equals(w.text, net, StringComparison.OrdinalIgnoreCase))
                    .Select(w => $"{Math.Round(w.r.X, 2)},{Math.Round(w.r.Y, 2)}").Distinct().Count();
            } catch { }
            if (c == 0) continue;
            total += c;
            var pgNode = root.Nodes.Add("hal " + pg + $"   ({c}x)");
            pgNode.ForeColor = Color.FromArgb(255, 210, 120);
            // The page node carries k = -1. Occurrence nodes carry a 0-based k while their labels
            // show k+1.
            pgNode.Tag = "P:" + pg + ":-1:" + net;
            for (int k = 0; k < c; k++) {
                var k2 = pgNode.Nodes.Add("ke-" + (k + 1));
                k2.ForeColor = Color.FromArgb(190, 200, 215);
                k2.Tag = "P:" + pg + ":" + k + ":" + net;
            }
        }
        // Separates pages that the search returned without an exact whole-word match from the case
        // where the search found no page at all.
        if (root.Nodes.Count == 0 && pages.Count > 0)
            root.Nodes.Add("(tidak ada kata utuh yang persis cocok)").ForeColor = Color.FromArgb(120, 120, 130);
        if (pages.Count == 0) root.Nodes.Add("(jalur tidak ditemukan sebagai teks)");
        if (_tree.Nodes.Count > 0) _tree.Nodes[0].Expand();
        _tree.EndUpdate();
        _title.Text = $"JALUR: {net} — {total} kemunculan";
        OnNodePick?.Invoke(docId, net);
    }

    /// Sisi MANUAL untuk komponen (dari BANTU TAMPILAN): node per net, expand net dan
    /// muat trace NET-nya. Tanpa lompat balasan.
    public void ShowCompNets(long docId, string comp, List<string> nets)
    {
        _pdfMode = true;
        if (_cur != null) _hist.Push((_docId, _cur, _mode));
        _docId = docId; _cur = comp; _mode = 1; _gen++; _back.Enabled = _hist.Count > 0;
        _tree.BeginUpdate(); _tree.Nodes.Clear();
        var root = _tree.Nodes.Add(comp + "   (sisi manual)");
        root.Tag = "C:" + comp; root.NodeFont = new Font(_tree.Font, FontStyle.Bold);
        root.ForeColor = Color.FromArgb(120, 255, 160);
        foreach (var net in nets) {
            var nn = root.Nodes.Add("→ " + net); nn.Tag = "N:" + net;
            nn.ForeColor = Color.FromArgb(150, 230, 180); nn.NodeFont = new Font(_tree.Font, FontStyle.Bold);
            var d = Db.GetDoc(docId);
            var pgs = Db.PagesWithFts(docId, net, 30);
            foreach (var (pg, _) in pgs) {
                int c = 0;
                if (d != null) try {
                    c = PdfTextMap.Words(d.Path, pg, 1, 1)
                        .Where(w => string.Equals(w.text, net, StringComparison.OrdinalIgnoreCase))
                        .Select(w => $"{Math.Round(w.r.X, 2)},{Math.Round(w.r.Y, 2)}").Distinct().Count();
                } catch { }
                if (c == 0) continue;
                var pn = nn.Nodes.Add("hal " + pg + $"   ({c}x)"); pn.ForeColor = Color.FromArgb(255, 210, 120);
                pn.Tag = "P:" + pg + ":-1:" + net;
                for (int k = 0; k < c; k++) {
                    var k2 = pn.Nodes.Add("ke-" + (k + 1)); k2.ForeColor = Color.FromArgb(190, 200, 215);
                    k2.Tag = "P:" + pg + ":" + k + ":" + net;
                }
                pn.Expand();
            }
            if (pgs.Count == 0) nn.Nodes.Add("(jalur tidak ditemukan sebagai teks)").ForeColor = Color.FromArgb(120, 120, 130);
            nn.Expand();
        }
        if (_tree.Nodes.Count > 0) _tree.Nodes[0].Expand();
        _tree.EndUpdate();
        _title.Text = $"JALUR: {comp} — sisi manual ({nets.Count})";
        OnNodePick?.Invoke(docId, comp);
    }

    /// <summary>
    /// Works only from Db netlist rows, with no awaits. For each net of the component, it lists the
    /// other parts on that net, and under each part up to six of that part's other nets as untagged
    /// leaves.
    /// </summary>
    public void ShowComp(long docId, string comp, bool push = true)
    {
        _pdfMode = false;
        if (push && _cur != null) _hist.Push((_docId, _cur, _mode));
        if (push && _trail.Count == 0) _trail.Add((docId, comp));
        _back.Enabled = _hist.Count > 0; _traceAll.Enabled = true;
        _docId = docId; _cur = comp; _mode = 0; _gen++;
        _tree.BeginUpdate(); _tree.Nodes.Clear();
        var ci = Db.GetComp(docId, comp);
        // The bracket appears when any of type, value or package is non-empty. Replace narrows the
        // doubled spaces that empty fields leave.
        var root = _tree.Nodes.Add(comp + (ci != null && ci.Val.Length + ci.DType.Length + ci.Pkg.Length > 0
            ? $"   [{ci.DType} {ci.Val} {ci.Pkg}]".Replace("  ", " ") : ""));
        root.Tag = "C:" + comp;
        root.NodeFont = new Font(_tree.Font, FontStyle.Bold);
        root.ForeColor = Color.FromArgb(120, 255, 160);
        foreach (var n in Db.NetsOfPart(docId, comp)) {
            // Every row of this component is dropped by name, so its own other pins on the same
            // net are not counted.
            var others = Db.PartsOnNet(docId, n.Net).Where(o => o.Comp != comp).ToList();
            var nNode = root.Nodes.Add($"pin {n.Pin} → net {n.Net}   ({others.Count} titik)");
            nNode.Tag = "N:" + n.Net;
            nNode.ForeColor = Color.FromArgb(255, 210, 120);
            foreach (var o in others) {
                var oc = Db.GetComp(docId, o.Comp);
                var oNode = nNode.Nodes.Add(o.Comp + "." + o.Pin + (oc != null && oc.Val.Length > 0 ? "   [" + oc.Val + "]" : ""));
                oNode.Tag = "C:" + o.Comp;
                oNode.ForeColor = Color.FromArgb(140, 200, 255);
                // kotak-kecil: tunjukkan net LAIN milik o agar berantai diikuti
                foreach (var oo in Db.NetsOfPart(docId, o.Comp).Where(x => x.Net != n.Net).Take(6)) {
                    var lvl = oNode.Nodes.Add($"→ {oo.Net} (pin {oo.Pin})");
                    lvl.ForeColor = Color.FromArgb(150, 160, 175);
                }
            }
            nNode.Expand();
        }
        if (_tree.Nodes.Count > 0) _tree.Nodes[0].Expand();
        _tree.EndUpdate();
        // The count covers every node but the root. Example: two nets with one other part each,
        // and one extra net under each part, gives 7 nodes, shown as "6 titik".
        _title.Text = $"JALUR: {comp}  —  {_tree.GetNodeCount(true) - 1} titik";
        OnNodePick?.Invoke(docId, comp);
    }
}
