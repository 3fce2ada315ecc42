/*
 * Opens a window that shows, as a tree, the connections reachable from one component. For
 * boardview documents, AddCompNode recurses from component to each pin's net and on to the other
 * parts on that net. One visited set, the _count counter and the MaxDepth, MaxNodes and BigNet
 * limits keep that walk bounded. For other documents, FillPdf guesses links from schematic page
 * text with two regexes. The constructor runs exactly one fill path, and each path appends a
 * summary to the title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace ObriTro {
// Trace semua jalur dari sebuah komponen sekaligus (rekursif lewat titik, sumbu tak berarah):
// komponen → pin → net → komponen lain → ..., sedalam MaxDepth, dengan jumlah dibatasi.
// Net dengan terlalu banyak titik (>BigNet) tidak dilebarkan — itu net umum, bukan jalur.
public sealed class TraceAllForm : System.Windows.Forms.Form {
  readonly TreeView _tree;
  readonly Label _title;
  /// <summary>
  /// MaxDepth stops recursion at that depth, MaxNodes caps component nodes across the whole walk,
  /// and nets with more than BigNet parts are listed but never expanded.
  /// </summary>
  const int MaxDepth = 7, MaxNodes = 500, BigNet = 80;
  int _count;

  public TraceAllForm(long docId, string comp, bool isBoardview, string docName) {
    Text = "JALUR PENUH — " + comp;
    Width = 760; Height = 640;
    BackColor = Color.FromArgb(14,18,28);
    _title = new Label { Dock = DockStyle.Top, Height = 34, ForeColor = Color.FromArgb(255,210,120), Font = new Font("Segoe UI",11,FontStyle.Bold), Padding = new Padding(10,8,0,0), Text = docName + " — " + comp };
    _tree = new TreeView { Dock = DockStyle.Fill, BackColor = Color.FromArgb(20,26,40), ForeColor = Color.FromArgb(205,220,245), Font = new Font("Consolas",10), ShowNodeToolTips = true };
    Controls.Add(_tree);
    // The title is added after the fill-docked tree so that docking gives the title the top strip
    // and the tree the rest.
    Controls.Add(_title);
    if (isBoardview) FillBoard(docId, comp); else FillPdf(docId, comp);
  }

  void FillBoard(long docId, string comp) {
    _tree.BeginUpdate();
    _tree.Nodes.Clear();
    _count = 0;
    // Because this set is shared across the whole recursion, each component is expanded at most
    // once; later meetings become "↺" leaves.
    var visited = new HashSet<string>();
    AddCompNode(_tree.Nodes, docId, comp, visited, 0);
    _tree.EndUpdate();
    // Nodes[0] always exists, because AddCompNode adds its node before any limit check.
    _tree.Nodes[0].Expand();
    _title.Text += $"   ({_count} titik, kedalaman {MaxDepth})";
  }

  TreeNode AddCompNode(TreeNodeCollection col, long docId, string comp, HashSet<string> visited, int depth) {
    var c = Db.GetComp(docId, comp);
    var node = col.Add(comp + (c != null && c.Val.Length > 0 ? "   [" + c.Val + (c.Pkg.Length > 0 ? " " + c.Pkg : "") + "]" : ""));
    node.Tag = comp;
    node.ForeColor = Color.FromArgb(140,200,255);
    visited.Add(comp);
    // The node is added and counted before this check, so the node that pushes _count to 501 still
    // appears, with only a "…" child.
    if (++_count > MaxNodes || depth >= MaxDepth) { node.Nodes.Add("…"); return node; }
    foreach (var n in Db.NetsOfPart(docId, comp)) {
      var pts = Db.PartsOnNet(docId, n.Net);
      if (pts.Count > BigNet) { node.Nodes.Add($"pin {n.Pin} → net {n.Net}   ({pts.Count} titik — net besar, tidak diperluas)").ForeColor = Color.FromArgb(150,160,175); continue; }
      // One is subtracted to leave out the current component's own entry on the net.
      var netNode = node.Nodes.Add($"pin {n.Pin} → net {n.Net}   ({pts.Count - 1} titik)");
      netNode.ForeColor = Color.FromArgb(255,210,120); netNode.Expand();
      foreach (var o in pts) {
        if (o.Comp == comp) continue;
        // A part reached earlier in another branch, even a deeper one, shows here only as a
        // back-reference.
        if (visited.Contains(o.Comp)) { netNode.Nodes.Add(o.Comp + "." + o.Pin + "   (↺ kembali)").ForeColor = Color.FromArgb(150,160,175); continue; }
        var ch = AddCompNode(netNode.Nodes, docId, o.Comp, visited, depth + 1);
        // This relies on the child's text starting with the component name, so "R12   [10k 0402]"
        // becomes "R12.2   [10k 0402]".
        ch.Text = o.Comp + "." + o.Pin + ch.Text.Substring(o.Comp.Length); // sertakan pin yang dilalui
      }
    }
    node.Expand();
    return node;
  }

  // PDF: aproksimasi dari teks halaman — halaman yang memuat <kode>, net yang muncul di sana,
  // dan komponen pada halaman lain yang juga memuat net itu.
  static readonly System.Text.RegularExpressions.Regex NetRx = new System.Text.RegularExpressions.Regex(@"(?:\+|-|\b)[A-Z][A-Z0-9_]{4,}(?:_[A-Z0-9]{2,})*\b", System.Text.RegularExpressions.RegexOptions.Compiled);
  /// <summary>
  /// Matches reference designators: one of the listed prefixes followed by 1–6 digits, such as
  /// "C105" or "TP3".
  /// </summary>
  static readonly System.Text.RegularExpressions.Regex CompRx = new System.Text.RegularExpressions.Regex(@"\b(?:R|C|L|U|Q|D|J|P|K|X|Y|Z|N|F|FL|FU|TP|PL|PC|PU|PR|CH|VR|RT|TH|BT)\d{1,6}\b", System.Text.RegularExpressions.RegexOptions.Compiled);
  static readonly HashSet<string> StopTok = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SIGNAL", "ROUTE", "ATTRIBUTE", "COMPONENT", "TESTPIN", "PADSTACK", "LAYER", "SHAPE", "DEVICE", "PLACE", "ROTATION", "BOTTOM", "TOP", "VALUE", "TECHNOLOGY", "PACKAGE", "COMP_DEVICE_TYPE", "COMP_PACKAGE" };

  void FillPdf(long docId, string comp) {
    _tree.BeginUpdate();
    _tree.Nodes.Clear();
    var root = _tree.Nodes.Add(comp + "   (aproksimasi — teks halaman schematic)");
    root.ForeColor = Color.FromArgb(140,200,255);
    root.NodeFont = new Font(_tree.Font, FontStyle.Bold);
    var pages = Db.PagesWith(docId, comp, 10);
    foreach (var (no, txt) in pages) {
      var pn = root.Nodes.Add("hal " + no);
      pn.ForeColor = Color.FromArgb(255,210,120);
      // Tokens are kept only if they are not stop words and contain an underscore or a digit, or
      // start with "+". For example, "+3V3_S5" is kept and "GROUND" is dropped. Only the first 12
      // distinct tokens are used.
      foreach (var net in NetRx.Matches(txt).Select(m => m.Value).Where(t => !StopTok.Contains(t) && (t.Contains('_') || t.Any(char.IsDigit) || t.StartsWith("+"))).Distinct().Take(12).ToList()) {
        var nd = pn.Nodes.Add("net? " + net);
        nd.ForeColor = Color.FromArgb(150,230,180);
        var others = Db.PagesWith(docId, net, 4);
        foreach (var (no2, t2) in others) {
          // The starting component is excluded, so a page that names only it adds no line.
          var comps = CompRx.Matches(t2).Select(m => m.Value).Where(c => c != comp).Distinct().Take(10).ToList();
          if (comps.Count > 0) nd.Nodes.Add($"hal {no2}: " + string.Join(", ", comps)).ForeColor = Color.FromArgb(150,160,175);
        }
      }
      pn.Expand();
    }
    if (pages.Count == 0) root.Nodes.Add("(tidak ada halaman memuat " + comp + ")");
    root.Expand();
    _tree.EndUpdate();
    _title.Text += $"   ({pages.Count} halaman — aproksimasi)";
  }
}
}
