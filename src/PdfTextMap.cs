using System.Drawing;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ObriTro;

/// <summary>
/// Maps PdfPig text boxes into the pixel space of the viewer's page image. Results for a given
/// path, page and image size are cached, so later lookups skip parsing.
/// </summary>
public static class PdfTextMap
{
    // PdfPig y la imagen comparten listado de páginas y orientación: sólo cambia la escala.
    // DOCUMENTOS CACHEADOS
    // abrir PdfPig uno solo (caro: el documento parsea las páginas al cargar)
    // CACHE de texto por página + mapa página->término, reutilizado por todos los [RESALTAR]:* de la respuesta (y por el click en el visor)
    // ===== Mapa de texto de la página (PdfPig → rects en la imagen del visor) =====
    // PdfPig entrega cajas en puntos del PDF (origen abajo-izq). La imagen mide imgW×imgH px:
    //   kx = imgW/width, ky = imgH/height ;  X_img = x*kx ,  Y_img = (height - y_top)*ky
    static RectangleF ToImg(UglyToad.PdfPig.Core.PdfRectangle bb, float H, float kx, float ky)
    {
        // Example: a 612x792 pt page drawn at 1224x1584 px gives kx = ky = 2, so x = 100 pt
        // becomes 200 px.
        float x1 = (float)bb.Left * kx, x2 = (float)bb.Right * kx;
        // PDF y grows upward from the bottom, so top and bottom are flipped against the page
        // height H before scaling.
        float y1 = (float)(H - bb.Top) * ky, y2 = (float)(H - bb.Bottom) * ky;
        // Min and Abs keep the width and height non-negative even if a box arrives with its edges
        // swapped.
        return new RectangleF(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
    }
    // Cache de documentos
    static readonly object _gate = new();
    static readonly Dictionary<string, UglyToad.PdfPig.PdfDocument> _docs = new();
    static UglyToad.PdfPig.PdfDocument? DocFor(string path)
    {
        // The same lock guards both the document cache and the word cache. Opening a document
        // happens inside the lock, so concurrent callers for a new path wait on the parse.
        lock (_gate)
        {
            if (!_docs.TryGetValue(path, out var d))
            {
                d = UglyToad.PdfPig.PdfDocument.Open(path);
                _docs[path] = d;
                // With a seventh document, one other entry is disposed and removed. Dictionary key
                // order is not insertion order after removals, so the entry dropped is arbitrary,
                // never the one just opened.
                if (_docs.Count > 6)      // acota memoria: se queda un puñado
                { var k = _docs.Keys.FirstOrDefault(x => x != path); if (k != null) { try { _docs[k].Dispose(); } catch { } _docs.Remove(k); } }
            }
            return d;
        }
    }
    static (Page pg, float W, float H, float kx, float ky)? Open(string pdfPath, int page, int imgW, int imgH, out UglyToad.PdfPig.PdfDocument pdf)
    {
        pdf = DocFor(pdfPath);
        // Pages are 1-based. An out-of-range page gives null rather than an exception.
        if (page < 1 || page > pdf.NumberOfPages) return null;
        var pg = pdf.GetPage(page);
        var W = (float)pg.Width; var H = (float)pg.Height;
        // Example: a 612 pt wide page shown 918 px wide gives kx = 1.5.
        return (pg, W, H, imgW / W, imgH / H);
    }

    // Texto de la página como (texto, rect) por palabra. Caché por página -- O(1) en consultas repetidas.
    static readonly Dictionary<string, List<(string text, RectangleF r)>> _wcache = new();
    public static List<(string text, RectangleF r)> Words(string pdfPath, int page, int imgW, int imgH)
    {
        // The image size is part of the key, because the rectangles depend on the scale.
        var key = pdfPath + "|" + page + "|" + imgW + "x" + imgH;
        lock (_gate) { if (_wcache.TryGetValue(key, out var hit)) return hit; }
        var res = new List<(string, RectangleF)>();
        try
        {
            var ctx = Open(pdfPath, page, imgW, imgH, out var pdf);
            if (ctx == null) return res;
            foreach (var w in ctx.Value.pg.GetWords())
                res.Add((Db.NormalizeDoubled(w.Text), ToImg(w.BoundingBox, ctx.Value.H, ctx.Value.kx, ctx.Value.ky)));
        }
        catch { return res; }   // gagal (mis. berkas terkunci): tidak disimpan, dicoba lagi nanti
        // When the count passes 120, one entry other than the new one is dropped.
        lock (_gate) { _wcache[key] = res; if (_wcache.Count > 120) { var first = _wcache.Keys.FirstOrDefault(k => k != key); if (first != null) _wcache.Remove(first); } }
        return res;
    }

    // Encuentra la caja de un término del cuadro-res en la página: alinea palabras de PdfPig con las del
    // la página y coge el/los tokens. Devuelve la UNIÓN de las cajas de todos los tokens del término
    // que aparecen en la página. null -> el llamador deberá mostrar sólo la página.
    public static RectangleF? FindTerm(string pdfPath, int page, string term, int imgW, int imgH)
    {
        RectangleF? acc1 = null;
        foreach (var (w, r) in Words(pdfPath, page, imgW, imgH))                        // caché: NO re-parsea la página (O(1) repetido)
            if (w.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 || (w.Length >= 3 && term.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                acc1 = acc1 == null ? r : RectangleF.Union(acc1.Value, r);
        // If the union spans 60% or more of the image width, it has probably joined scattered
        // matches. The code then falls back to a letter-by-letter search.
        if (acc1 is { } g1 && g1.Width < imgW * 0.6f) return acc1;                      // plausible: palabra a palabra -> caja exacta
        try
        {
            var ctx = Open(pdfPath, page, imgW, imgH, out var pdf);
            if (ctx == null) return null;
            // --- Letra a letra: agrupar por línea (mismo Y de base) y buscar la secuencia contigua.
            var (pg, _, H, kx, ky) = ctx.Value;
            // Letters are grouped by rounded baseline Y to form lines, then sorted left to right.
            var lines = pg.Letters.GroupBy(l => Math.Round(l.StartBaseLine.Y))
                                  .Select(g => g.OrderBy(l => l.StartBaseLine.X).ToList()).ToList();
            var up = term.ToUpperInvariant();
            var target = new string(up.Where((c, i) => i == 0 || c != up[i - 1]).ToArray());   // diringkas seperti huruf halaman
            foreach (var line in lines)
            {
                var sb = new StringBuilder(); var idxOf = new List<Letter>();
                string? last = null;
                foreach (var ch in line)
                {
                    // A letter equal to the one before it is skipped, so doubled glyphs collapse.
                    // This also collapses real double letters, such as "LL", as in the target.
                    if (ch.Value == last) { last = ch.Value; continue; }   // dedup de duplicados PDF (TLLOOCC → TLOC)
                    last = ch.Value;
                    sb.Append(ch.Value);
                    idxOf.Add(ch);
                }
                int pos = sb.ToString().IndexOf(target, StringComparison.OrdinalIgnoreCase);
                if (pos >= 0)
                {
                    // Dedup can leave fewer letters than the target length, so end is clamped to
                    // the last letter index.
                    int end = Math.Min(pos + target.Length - 1, idxOf.Count - 1);
                    var a = ToImg(idxOf[pos].GlyphRectangle, H, kx, ky);
                    var b = ToImg(idxOf[end].GlyphRectangle, H, kx, ky);
                    return RectangleF.Union(a, b);
                }
            }
        }
        catch { }
        return null;
    }

    // Palabra bajo el punto (cx,cy) de la imagen -- y la cadena de palabras adyacentes en la misma 
    // línea -- agrupadas en una sola caja/texto. Así "R114" o "SDA_SCL" se resaltan enteros (y con su texto,
    // que después el resaltado directo por texto encuentra), en vez de sólo la parte cliqueada.
    public static (string text, RectangleF rect)? FindWordAt(string pdfPath, int page, float cx, float cy, int imgW, int imgH)
    {
        try
        {
            var ctx = Open(pdfPath, page, imgW, imgH, out var pdf);
            if (ctx == null) return null;
            var (pg, _, H, kx, ky) = ctx.Value;
            var words = pg.Letters.Select(l => (t: l.Value, x: (float)l.StartBaseLine.X, y: (float)l.StartBaseLine.Y, r: ToImg(l.GlyphRectangle, H, kx, ky))).ToList();
            // The hit box is padded by 6 px horizontally and 5 px vertically, so clicks near thin
            // glyphs still register.
            var hit = words.FirstOrDefault(l => new RectangleF(l.r.X - 6, l.r.Y - 5, l.r.Width + 12, l.r.Height + 10).Contains(cx, cy));
            if (hit.t == null) return null;
            // A line is the letters within 2 pt of the baseline Y. A column is those within 2 pt
            // of X. Whichever holds more letters sets the direction of growth.
            var line = words.Where(z => Math.Abs(z.y - hit.y) < 2).OrderBy(z => z.x).ToList();
            var byCol = words.Where(z => Math.Abs(z.x - hit.x) < 2).OrderBy(z => z.y).ToList();
            bool horiz = line.Count >= byCol.Count;               // agrupa por línea (texto) o por columna (p.ej. texto vertical)
            var lineO = horiz ? line : byCol;
            int i = lineO.IndexOf(hit); if (i < 0) return null;
            var buf = new StringBuilder(hit.t); var rect = hit.r;
            // The allowed gap is about 1.2 times the smaller side of the clicked glyph. Example: a
            // 10x14 px glyph allows gaps under 12 px.
            float margen = Math.Min(hit.r.Width, hit.r.Height) * 1.2f; // hasta ~1 carácter de aire
            var lastTok = hit.t;
            // 'Tok': un solo carácter, dígito/letra (D2, D103) o símbolo inmediato como guion/subrayado.
            bool Tok(string s) => s.Length == 1 && (Char.IsLetterOrDigit(s[0]) || "_-+#@![]".Contains(s[0]));                      // dígito/letra → sigue (D103)
            // BROTE en AMBOS sentidos: "SDA_SCL", "R114" ; si no, "C2".
            {
                lastTok = hit.t;
                int iv = i - 1;
                // The search grows backward while the gap is small. Repeated identical letters are
                // skipped without being added to the text. A non-token character such as a space
                // stops the growth.
                while (iv >= 0 && (horiz ? rect.Left - lineO[iv].r.Right : lineO[iv].r.Top - rect.Bottom) < margen) { if (lineO[iv].t == lastTok) { lastTok = lineO[iv].t; iv--; continue; } if (!Tok(lineO[iv].t)) break; lastTok = lineO[iv].t; buf.Insert(0, lineO[iv].t); rect = RectangleF.Union(rect, lineO[iv].r); iv--; }
                lastTok = hit.t;
                int iv2 = i + 1;
                while (iv2 < lineO.Count && (horiz ? lineO[iv2].r.Left - rect.Right : rect.Top - lineO[iv2].r.Bottom) < margen) { if (lineO[iv2].t == lastTok) { lastTok = lineO[iv2].t; iv2++; continue; } if (!Tok(lineO[iv2].t)) break; lastTok = lineO[iv2].t; buf.Append(lineO[iv2].t); rect = RectangleF.Union(rect, lineO[iv2].r); iv2++; }
            }
            return (buf.ToString(), rect);
        }
        catch { return null; }
    }
}
