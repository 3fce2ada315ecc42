using Microsoft.Data.Sqlite;

namespace ObriTro;

/// <summary>Pembaca file netlist BRDOUT boardview + indeks koneksi pin halus.</summary>
/// <remarks>
/// Format BRDOUT (ASCII, dibaca per blok):
///   NETS:  nodeId  namaNet        (sisa baris sesudah nodeId = nama net)
///   PARTS: kolom ke-1 = nama komponen, kolom ke-6 = indeks pin awal di blok PINS
///   PINS:  kolom ke-3 = nodeId net; pin tiap komponen berurutan
///   NAILS: diabaikan
/// </remarks>
public static class AsistenBrd
{
    public static bool IsBrdout(string file)
    {
        try
        {
            using var fs = File.OpenRead(file);
            // Only the first 4 KB is checked, so both markers must appear near the top of the
            // file.
            var buf = new byte[Math.Min(4096L, fs.Length)];
            fs.ReadExactly(buf);
            var head = System.Text.Encoding.Latin1.GetString(buf);
            return head.Contains("BRDOUT:") && head.Contains("NETS:");
        }
        catch { return false; }
    }

    /// <summary>Dokumen ini sudah punya pin halus terindeks?</summary>
    public static bool Indexed(long docId)
    {
        try
        {
            using var c = Db.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM netnodes WHERE doc_id=$d";
            cmd.Parameters.AddWithValue("$d", docId);
            // Any database error reads as not indexed.
            return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }
        catch { return false; }
    }

    public record NetRow(string Comp, string Pin, string Net);

    /// <summary>Parse BRDOUT → baris pin→net per komponen + urutan komponen.
    /// Blok NAILS tidak dipakai.</summary>
    public static (List<NetRow> Rows, List<string> OrderedParts) Read(string file)
    {
        var netName = new Dictionary<string, string>(); // nodeId -> nama net
        var parts = new List<(string Ref, int Start)>(); // PARTS in file order
        var pins = new List<string[]>();                  // baris PINS in file order
        int sect = 0;
        foreach (var raw in File.ReadLines(file, System.Text.Encoding.Latin1))
        {
            var s = raw.Trim();
            if (s == "") continue;
            if (s.StartsWith("NETS:")) { sect = 1; continue; }
            if (s.StartsWith("PARTS:")) { sect = 2; continue; }
            if (s.StartsWith("PINS:")) { sect = 3; continue; }
            if (s.StartsWith("NAILS:")) { sect = 0; continue; }
            // A null separator splits on any whitespace, so runs of spaces or tabs count as one
            // gap.
            var tok = s.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            switch (sect)
            {
                case 1:
                    // The net name is the trimmed text after the node id, so names containing
                    // spaces survive intact.
                    if (tok.Length >= 2) netName[tok[0]] = s[tok[0].Length..].Trim();
                    break;
                case 2:
                    // Parts lines with fewer than seven tokens or a non-numeric sixth column are
                    // dropped.
                    if (tok.Length >= 7 && int.TryParse(tok[5], out var st))
                        parts.Add((tok[0], st));
                    break;
                case 3:
                    if (tok.Length >= 4) pins.Add(tok);
                    break;
            }
        }

        var rows = new List<NetRow>();
        var ordered = new List<string>();
        if (parts.Count == 0 || pins.Count == 0) return (rows, ordered);

        // Irisan pin per komponen: [start, startBerikutnya/total), diurutkan menurut start.
        var sorted = parts.OrderBy(p => p.Start).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            var (refdes, a) = sorted[i];
            // The last part's slice runs to the end of the PINS block; every other part ends where
            // the next start begins, so pin numbers restart at 1 per part.
            var b = i + 1 < sorted.Count ? sorted[i + 1].Start : pins.Count;
            ordered.Add(refdes);
            // A start outside the PINS block still keeps the part in the ordered list, just with
            // no pins.
            if (a < 0 || a >= pins.Count) continue;
            for (int k = a; k < Math.Min(b, pins.Count); k++)
            {
                // Pins whose node id is unknown or maps to an empty name are skipped, so pin
                // numbers can have gaps.
                if (!netName.TryGetValue(pins[k][2], out var net) || net == "") continue;
                // Pin number is 1-based within the slice: start 10, row 12 gives pin "3".
                rows.Add(new NetRow(refdes, (k - a + 1).ToString(), net));
            }
        }
        return (rows, ordered);
    }

    /// <summary>Indeks BRDOUT: mengisi netnodes + daftar komponen (compinfo).</summary>
    public static int Index(long docId, string file)
    {
        var (rows, ordered) = Read(file);
        if (ordered.Count == 0) return 0; // BRDOUT tanpa komponen → tak ada yang diindeks
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        static void Exec(SqliteConnection c, string sql, params (string, object)[] p)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (k, v) in p) cmd.Parameters.AddWithValue(k, v);
            cmd.ExecuteNonQuery();
        }
        // Old rows for this document are removed first, making re-indexing replace rather than
        // append.
        Exec(c, "DELETE FROM netnodes WHERE doc_id=$d", ("$d", docId));
        Exec(c, "DELETE FROM compinfo WHERE doc_id=$d", ("$d", docId));
        using var ins = c.CreateCommand();
        ins.CommandText = "INSERT INTO netnodes(doc_id,net,comp,pin) VALUES($d,$n,$c,$p)";
        ins.Parameters.AddWithValue("$d", docId);
        var pN = ins.Parameters.AddWithValue("$n", ""); var pC = ins.Parameters.AddWithValue("$c", ""); var pP = ins.Parameters.AddWithValue("$p", "");
        using var ci = c.CreateCommand();
        ci.CommandText = "INSERT OR IGNORE INTO compinfo(doc_id,comp) VALUES($d,$c)";
        ci.Parameters.AddWithValue("$d", docId);
        var pCz = ci.Parameters.AddWithValue("$c", "");
        // Insert or ignore lets a repeated part name pass without aborting the transaction.
        foreach (var o in ordered) { pCz.Value = o; ci.ExecuteNonQuery(); }
        foreach (var r in rows) { pN.Value = r.Net; pC.Value = r.Comp; pP.Value = r.Pin; ins.ExecuteNonQuery(); }
        // Nothing is visible until commit; an exception rolls back both deletes and inserts.
        tx.Commit();
        // Returns pin rows written, which can be zero even when parts were stored.
        return rows.Count;
    }
}
