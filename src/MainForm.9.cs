namespace ObriTro;

// SCAFFOLD: trace / OCR members, bodies to be written.
public partial class MainForm
{
    void DoTelusuri() => throw new NotImplementedException();
    void ApplySidesAndTrace(string sides) => throw new NotImplementedException();
    void AddContextMenu(ContextMenuStrip m) => throw new NotImplementedException();
    Task OcrAllPagesAsync(Db.DocRec d) => throw new NotImplementedException();
}
