namespace ObriTro;

// SCAFFOLD: signatures only, bodies to be written.
public sealed class PdfView : Control
{
    public int Page => throw new NotImplementedException();
    public int CurPage => throw new NotImplementedException();
    public int PageCount => throw new NotImplementedException();
    public int TotalCount => throw new NotImplementedException();
    public bool HandMode { get; set; }
    public event Action<string>? OnStatus;
    public event Action<string>? OnRegionAsk;
    public Action<ContextMenuStrip>? OnBuildMenu;
    public Task LoadPdfAsync(string path, int page) => throw new NotImplementedException();
    public void GoToPage(int page) => throw new NotImplementedException();
    public void SetPage(int index) => throw new NotImplementedException();
    public void PreloadPage(int page) => throw new NotImplementedException();
    public void FitPage() => throw new NotImplementedException();
    public void FocusTerm(string term, int occ = -1, bool protect = false) => throw new NotImplementedException();
}
