using Microsoft.Data.Sqlite;

namespace ObriTro;

/// <summary>Satu hasil pencarian lintas indeks.</summary>
public record Hit(long DocId, string Doc, string Type, int Page, string Snippet);

/// <summary>Satu baris: email + HWID + paket aktif.</summary>
public record AiSeat(string Email, string Hwid, string Tier, string Until, string Note, string Updated,
    string Source = "LOKAL");

/// <summary>
/// Holds the document type names shared across the program.
/// </summary>
public static class DocTypes
{
    /// <summary>
    /// Fixed list of document kinds; order is kept as written.
    /// </summary>
    public static readonly string[] All = ["SCHEMATIC", "DATASHEET", "BOARDVIEW"];
}

/// <summary>Satu kasus riwayat repair.</summary>
public record Kasus(long Id, string Device, string Symptom, string Measurement, string Solution);
