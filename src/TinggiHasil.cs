namespace ObriTro;

/// <summary>Tinggi panel hasil: ukuran rancangan (piksel pada 96 dpi) mengikuti skala layar.</summary>
internal static class TinggiHasil
{
    public static int ContentHeight(int px)
    {
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(px * g.DpiY / 96f); }
        catch { return px; }
    }
}

public partial class MainForm
{
    /// <summary>Tahan panel atas SERVIS pada tingginya saat jendela diubah ukurannya; sisanya untuk daftar file.</summary>
    void TahanHasil()
    {
        if (_tahapTabs.Parent?.Parent is not SplitContainer s || !s.IsHandleCreated) return;
        var maks = s.Height - s.Panel2MinSize - s.SplitterWidth;
        if (maks > s.Panel1MinSize) s.SplitterDistance = Math.Min(TinggiHasil.ContentHeight(190), maks);
    }
}
