namespace ObriTro;

// SCAFFOLD: FILE tab members, bodies to be written.
public partial class MainForm
{
    const string WebKihongCom = "";
    void ImportFair() => throw new NotImplementedException();
    Task ImportFolderAsync() => throw new NotImplementedException();
    void SearchDocs(string type, string q) => throw new NotImplementedException();
    void PreviewBeforeApproval(Db.DocRec d) => throw new NotImplementedException();
    Task AddColumnStackedAsync() => throw new NotImplementedException();
    bool requireReader() => throw new NotImplementedException();
    void SelectByMouse(object? s, MouseEventArgs e) => throw new NotImplementedException();
    void JumpFind(DocSess ses) => throw new NotImplementedException();
    void OpenWeb(string url) => throw new NotImplementedException();
}
