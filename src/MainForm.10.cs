namespace ObriTro;

// SCAFFOLD: TANYA / PENGATURAN members, bodies to be written.
public partial class MainForm
{
    TabPage Tanya() => throw new NotImplementedException();
    TabPage Pengaturan() => throw new NotImplementedException();
    void AskNow() => throw new NotImplementedException();
}
