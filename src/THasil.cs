namespace ObriTro;

/// <summary>Tinggi panel hasil: ukuran rancangan (piksel pada 96 dpi) mengikuti skala layar.</summary>
internal static class THasil
{
    public static int ContentHeight(int px)
    {
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(px * g.DpiY / 96f); }
        catch { return px; }
    }
}
