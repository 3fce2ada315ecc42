/*
 * Finds dark wire lines in a schematic bitmap and labels them with nearby net text. Nets copies
 * the pixels and scans every second row and column of an enlarged box around a component for long
 * ink runs that leave the box. It groups neighbouring runs into one Wire per side line, matches
 * each wire's outer end to the closest net word, and adds estimated wires from nearby text for
 * sides with no traced line. CompsOnWire works the other way: it lists component words on a net
 * box's row whose gap to the box is mostly inked. Darkness means the first byte of a 32bpp pixel
 * (blue) is below 120.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace ObriTro;

public static class WireTrace
{
    /// <summary>
    /// Managed copy of the locked pixels plus stride and size, so scans run after the bitmap is
    /// unlocked.
    /// </summary>
    private struct Img { public byte[] px; public int stride, W, H; }

    // Menjejak jalur hitam di keempat sisi komponen, lalu mencocokkan
    // ujung tiap jalur ke teks net terdekat.
    public static List<Wire> Nets(
        Bitmap img,
        RectangleF comp,
        List<(string text, RectangleF box)> netWords)
    {
        // Converting to 32bpp ARGB makes every pixel 4 bytes, which the x*4 indexing in Dark
        // relies on.
        var px = img.LockBits(new Rectangle(0, 0, img.Width, img.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        Img im = new Img {
            stride = px.Stride, W = img.Width, H = img.Height,
            px = new byte[Math.Abs(px.Stride) * px.Height]
        };
        Marshal.Copy(px.Scan0, im.px, 0, im.px.Length);
        img.UnlockBits(px);

        // Inflate adds the amounts to each side: a 20×10 component grows by max(60, 50)=60
        // sideways and max(30, 40)=40 vertically, giving a 140×90 region.
        var r = RectangleF.Inflate(comp,
            Math.Max(60, comp.Width * 2.5f), Math.Max(30, comp.Height * 4));
        var wires = new List<Wire>();

        // Each entry holds the scanned row, the outer (far) end and the inner end of one run.
        var lh = new List<(float row, float x, float cx)>();
        var rh = new List<(float row, float x, float cx)>();
        // Stepping two rows still catches a 1-px line, because Ink accepts ink one row above or
        // below.
        for (int y = (int)r.Top; y <= (int)r.Bottom; y += 2)
            foreach (var s in HSegs(y, im))
            {
                // Runs more than 25 px clear of the region are ignored. A run that passes 15 px
                // beyond an edge counts as leaving on that side, and a run crossing both sides
                // goes into both lists.
                if (s.x1 < r.Left - 25 || s.x0 > r.Right + 25) continue;
                if (s.x0 < r.Left - 15) lh.Add((y, s.x0, s.x1));
                if (s.x1 > r.Right + 15) rh.Add((y, s.x1, s.x0));
            }
        // Rows arrive in ascending order, so Cluster merges a thick or repeated line into one
        // wire. Its end is the farthest x and the mean row, and Inner is the innermost run end.
        foreach (var cl in Cluster(lh, t => t.row))
            wires.Add(new Wire { Side = "kiri", End = new PointF(cl.Min(t => t.x), cl.Average(t => t.row)), Inner = cl.Max(t => t.cx) });
        foreach (var cl in Cluster(rh, t => t.row))
            wires.Add(new Wire { Side = "kanan", End = new PointF(cl.Max(t => t.x), cl.Average(t => t.row)), Inner = cl.Min(t => t.cx) });

        // Jalur vertikal atas/bawah, untuk komponen yang kakinya keluar
        // di atas/bawah.
        var topV = new List<(float col, float y, float cy)>();
        var botV = new List<(float col, float y, float cy)>();
        for (int x = (int)r.Left; x <= (int)r.Right; x += 2)
            foreach (var s in VSegs(x, im))
            {
                if (s.y1 < r.Top - 25 || s.y0 > r.Bottom + 25) continue;
                if (s.y0 < r.Top - 15) topV.Add((x, s.y0, s.y1));
                if (s.y1 > r.Bottom + 15) botV.Add((x, s.y1, s.y0));
            }
        // Columns are appended in ascending x, so the same clustering groups vertical runs into
        // one wire per line.
        foreach (var cl in Cluster(topV, t => t.col))
            wires.Add(new Wire { Side = "atas", End = new PointF(cl.Average(t => t.col), cl.Min(t => t.y)), Inner = cl.Max(t => t.cy) });
        foreach (var cl in Cluster(botV, t => t.col))
            wires.Add(new Wire { Side = "bawah", End = new PointF(cl.Average(t => t.col), cl.Max(t => t.y)), Inner = cl.Min(t => t.cy) });

        // Post-pass: setiap wire dicocokkan ke kata net terdekat di sisinya,
        // harus overlap horizontal (atau vertikal untuk atas/bawah) dengan ujung wire
        // (tidak lebih dari 200px jaraknya supaya tidak salah nyambung ke
        // komponen lain di kejauhan).
        foreach (var w in wires)
        {
            bool horiz = w.Side is "kiri" or "kanan";
            // wMin..wMax is the span the wire covers along its own axis, from inner to outer end.
            float wMin = Math.Min(w.Inner, horiz ? w.End.X : w.End.Y);
            float wMax = Math.Max(w.Inner, horiz ? w.End.X : w.End.Y);
            float endP = horiz ? w.End.Y : w.End.X;
            string? best = null; float bestD = float.MaxValue;
            foreach (var nw in netWords)
            {
                // A net word must lie within 20 px across the wire, measured from the word's
                // centre to the wire's row or column.
                float b, centerP = horiz ? nw.box.Y + nw.box.Height / 2f : nw.box.X + nw.box.Width / 2f;
                if (Math.Abs(centerP - endP) > 20) continue;
                b = horiz ? nw.box.Left : nw.box.Top;
                float bEnd = horiz ? nw.box.Right : nw.box.Bottom;
                // Gaps of up to 8 px still count as overlap: wire 50..150 with word 10..45 gives
                // 45 − 50 = −5, which is kept.
                if (Math.Min(bEnd, wMax) - Math.Max(b, wMin) < -8) continue; // tidak overlap
                // Distance from the outer end to the nearer word edge; in that example
                // min(|10−50|, |45−50|) = 5.
                float d = Math.Min(Math.Abs(b - (horiz ? w.End.X : w.End.Y)), Math.Abs(bEnd - (horiz ? w.End.X : w.End.Y)));
                if (d > 200) continue;
                // Strict less-than keeps the earlier word on a tie. Net stays null when no word
                // passes the tests.
                if (d < bestD) { bestD = d; best = nw.text; }
            }
            w.Net = best;
        }

        // Sisi tanpa jalur: perkirakan net dari teks terdekat di sisi itu.
        var sides = wires.Any(x => x.Side is "kiri" or "kanan") ? new[] { "kiri", "kanan" }
            : wires.Any() ? new[] { "atas", "bawah" }
            : new[] { "kiri", "kanan", "atas", "bawah" };
        // If any left/right wire exists, only left and right are filled in; else if any wire
        // exists, only top and bottom; with no wires, all four sides are tried.
        foreach (var side in sides)
        {
            if (wires.Any(x => x.Side == side)) continue;
            // kiri/kanan: teks net harus sebaris dengan komponen; atas/bawah: sekolom
            bool vertPreferred = side is "kiri" or "kanan";
            // For left/right sides the word must sit within 34 px of the component's row and
            // within 180 px along it; for top/bottom the axes swap.
            float compCenter = comp.X + comp.Width / 2, rowCenter = comp.Y + comp.Height / 2;
            (string? text, float dist, PointF pos) best = (null, float.MaxValue, default);
            foreach (var nw in netWords)
            {
                float cx = nw.box.X + nw.box.Width / 2, cy = nw.box.Y + nw.box.Height / 2;
                // The word's centre must lie strictly past the component edge on that side.
                if (side == "kiri" ? cx >= comp.Left : side == "kanan" ? cx <= comp.Right : side == "atas" ? cy >= comp.Top : cy <= comp.Bottom) continue;
                float rowD = vertPreferred ? Math.Abs(cy - rowCenter) : Math.Abs(cx - compCenter);
                float colD = vertPreferred ? Math.Abs(cx - compCenter) : Math.Abs(cy - rowCenter);
                if (rowD > 34 || colD > 180) continue;
                // Misalignment weighs six times as much as distance: rowD 2, colD 150 scores 162
                // and beats rowD 30, colD 10, which scores 190.
                float sc = rowD * 6 + colD;
                if (sc < best.dist) best = (nw.text, sc, new PointF(cx, cy));
            }
            // An estimated wire ends at the word's centre, keeps Inner at 0 and is flagged
            // Estimated.
            if (best.text is not null)
                wires.Add(new Wire { Side = side, End = best.pos, Net = best.text, Estimated = true });
        }
        return wires;
    }

    /// <summary>
    /// One traced or estimated connection on a component side. Side is the side name as written by
    /// Nets, End is the outer end in pixels, and Net is the matched text or null.
    /// </summary>
    public sealed class Wire
    {
        public string Side = "";
        public PointF End;
        /// <summary>
        /// Coordinate along the wire's axis (x for left/right, y for top/bottom) of the end nearest
        /// the component.
        /// </summary>
        public float Inner;
        public string? Net;
        public bool Estimated;
    }

    // Cari komponen yang tersambung ke net lewat jalur horizontal: celah antara
    // kotak net dan kotak komponen harus lebih dari 55% tertutup tinta.
    public static List<string> CompsOnWire(Bitmap img, RectangleF netR,
        List<(string text, RectangleF box)> compWords, string exclude)
    {
        var contested = new List<string>();
        var px = img.LockBits(new Rectangle(0, 0, img.Width, img.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var px2 = new byte[Math.Abs(px.Stride) * px.Height];
        Marshal.Copy(px.Scan0, px2, 0, px2.Length);
        img.UnlockBits(px);
        int stride = px.Stride, W = img.Width, H = img.Height;
        // Pixels outside the image count as light.
        bool Dark(int x, int y) => x >= 0 && y >= 0 && x < W && y < H && px2[y*stride + x*4] < 120;
        // toleransi 1px vertikal per titik
        bool Dv(int x, int y) => Dark(x, y) || Dark(x, y - 1) || Dark(x, y + 1);
        float netY = netR.Y + netR.Height / 2;
        foreach (var cw in compWords)
        {
            // Komponen harus sebaris dengan net (selisih ≤15px) dan tidak
            // lebih dari 500px jauhnya.
            if (cw.text.Equals(exclude, StringComparison.OrdinalIgnoreCase)) continue;
            float cy = cw.box.Y + cw.box.Height / 2;
            float cCx = cw.box.X + cw.box.Width / 2, nCx = netR.X + netR.Width / 2;
            // A component word must sit within 15 px of the net's row, with centres no more than
            // 500 px apart.
            if (Math.Abs(cy - netY) > 15 || Math.Abs(cCx - nCx) > 500) continue;
            float gL, gR;
            // The gap runs from the net box's edge to the component box's facing edge, on
            // whichever side the component lies; overlapping boxes are skipped.
            if (cw.box.Left > netR.Right) { gL = netR.Right; gR = cw.box.Left; }
            else if (cw.box.Right < netR.Left) { gL = cw.box.Right; gR = netR.Left; }
            else continue; // overlap, abaikan
            float gap = gR - gL;
            if (gap < 3 || gap > 500) continue;
            int cov = 0, tot = 0;
            // A column counts as covered if any pixel from netY−4 to netY+4 is dark (±3 here, plus
            // ±1 in Dv). For gL 100 and gR 200 there are 101 columns, so at least 56 must be
            // covered to exceed 0.55.
            for (int gx = (int)gL; gx <= gR; gx++) {
                // cukup satu piksel gelap dalam jendela ±3px di kolom ini
                bool hit = false;
                for (int d = -3; d <= 3 && !hit; d++) if (Dv(gx, (int)netY + d)) hit = true;
                if (hit) cov++;
                tot++;
            }
            if (tot > 0 && (float)cov / tot > 0.55f) contested.Add(cw.text);
        }
        // buang duplikat, maksimal 8 komponen
        return contested.Distinct().Take(8).ToList();
    }

    /// <summary>
    /// Splits the list into runs in which each item's position is at most 5 above the previous one,
    /// so a run can span more than 5 overall. Callers pass lists in ascending order; an empty list
    /// yields no groups.
    /// </summary>
    private static List<List<T>> Cluster<T>(List<T> rows, Func<T, float> pos)
    {
        var g = new List<List<T>>();
        List<T>? cur = null; float last = float.MinValue;
        foreach (var t in rows)
        {
            float p = pos(t);
            if (cur is null || p - last > 5) { cur = new List<T>(); g.Add(cur); }
            cur.Add(t); last = p;
        }
        return g;
    }

    private static bool Dark(int x, int y, ref Img im)
        => x >= 0 && y >= 0 && x < im.W && y < im.H &&
           im.px[y * im.stride + x * 4] < 120;

    /// <summary>
    /// A horizontal scan also accepts ink one pixel above or below; a vertical scan accepts ink one
    /// pixel left or right.
    /// </summary>
    private static bool Ink(int x, int y, bool v, ref Img im)
    {
        if (!v) return Dark(x, y, ref im) || Dark(x, y - 1, ref im) || Dark(x, y + 1, ref im);
        return Dark(x, y, ref im) || Dark(x - 1, y, ref im) || Dark(x + 1, y, ref im);
    }

    /// <summary>
    /// A run closes once more than 5 light pixels follow it, so gaps of 5 or fewer are bridged. Ink
    /// 10..60 followed by light closes at x = 66 with end 60, a length of 50, which is kept because
    /// it is at least 25.
    /// </summary>
    private static List<(float x0, float x1)> HSegs(int y, Img im)
    {
        var segs = new List<(float, float)>();
        int start = -1, gap = 0;
        for (int x = 0; x < im.W; x++)
        {
            if (Ink(x, y, false, ref im)) { if (start < 0) start = x; gap = 0; }
            else if (start >= 0 && ++gap > 5)
            {
                if (x - gap - start >= 25) segs.Add((start, x - gap));
                start = -1;
            }
        }
        // A run still open at the right border ends at W−1 and is kept if it spans at least 25 px.
        if (start >= 0 && im.W - start - 1 >= 25) segs.Add((start, im.W - 1));
        return segs;
    }

    private static List<(float y0, float y1)> VSegs(int x, Img im)
    {
        // Analog HSegs untuk segmen jalur vertikal (kolom x, celah ≤5px di tengah).
        var segs = new List<(float, float)>();
        int start = -1, gap = 0;
        for (int y = 0; y < im.H; y++)
        {
            if (Ink(x, y, true, ref im)) { if (start < 0) start = y; gap = 0; }
            else if (start >= 0 && ++gap > 5)
            {
                if (y - gap - start >= 25) segs.Add((start, y - gap));
                start = -1;
            }
        }
        // As in HSegs, a run still open at the bottom border ends at the last row.
        if (start >= 0 && im.H - start - 1 >= 25) segs.Add((start, im.H - 1f));
        return segs;
    }
}
