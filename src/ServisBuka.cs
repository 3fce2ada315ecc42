/*
 * Holds one open service job as strings, with optional fields defaulting to empty, and adds two
 * properties that turn the raw device fields and the entry date into display text.
 */
namespace ObriTro;

using System;
using System.Security.Cryptography;

/// <summary>Data satu servis yang sedang dibuka: nota, perangkat, kerusakan, status, teknisi, dan tanggal masuk.</summary>

public record ServisBuka(
    string Nota, string Jenis, string Merk, string Tipe, string Kerusakan, string Status, string Teknisi, string Masuk,
    string Spek = "",
    string NomerKasus = "",
    string Pemilik = "",
    string Biaya = "",
    string Tahap = "",
    string Label = "",
    string DocId = "")
{
    /// <summary>
    /// Falls back in order: "Merk / Tipe" when both are set, then whichever one is non-empty, then
    /// the trimmed Jenis, then "-".
    /// </summary>
    public string PerangkatLabel
    {
        get
        {
            var m = Merk.Trim();
            var t = Tipe.Trim();
            if (m != "" && t != "") return $"{m} / {t}";
            if (m != "") return m;
            if (t != "") return t;
            if (Jenis.Trim() != "") return Jenis.Trim();
            return "-";
        }
    }

    /// <summary>
    /// Parses with the current culture first. If that fails, a value whose first ten characters are
    /// year-month-day separated by dashes is read from that prefix alone, so trailing text is
    /// ignored.
    /// </summary>
    public string MasukDisplay{
        get
        {
            var raw = Masuk.Trim();
            if (raw == "") return "";

            // coba culture sistem

            if (DateTime.TryParse(raw, out var dt)) return dt.ToString("dd/MM/yyyy");

            // coba ISO yyyy-MM-dd
            if (raw.Length >= 10 && raw[4] == '-' && raw[7] == '-' && DateTime.TryParseExact(raw[..10], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var iso)) return iso.ToString("dd/MM/yyyy");
            // Text that neither parse accepts is shown trimmed but otherwise unchanged.
            return raw;
        }
    }    
}
