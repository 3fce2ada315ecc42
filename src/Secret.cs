namespace ObriTro;

/// <summary>Kunci admin layanan seat. Program tidak membawa kunci admin: kosong, jadi panggilan admin ditolak.</summary>
internal static class Secret
{
    public const string AdminKey = "";
}
