/*
 * Builds the main window and checks its four tabs, that the title ends with the API's bound
 * prefix, and that the health endpoint answers with an ok status; the API is stopped in finally
 * even when an assertion fails.
 */
using System.Reflection;

namespace ObriTro.Tests;

public class StartTests
{
    public StartTests() => TestEnv.Init();

    static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    [Fact]
    public void MainFormHasItsFourTabsAndTheApiRuns() => TestEnv.Ui(() =>
    {
        AiAccess.Pulihkan();
        using var f = new MainForm();
        var api = Field<LocalApi>(f, "_api");
        try
        {
            var tabs = Field<TabControl>(f, "_tabs").TabPages.Cast<TabPage>().Select(p => p.Text);
            Assert.Equal(new[] { "FILE", "SERVIS", "TANYA", "PENGATURAN" }, tabs);
            Assert.EndsWith("— API " + api.BoundPrefix, f.Text);
            using var http = new HttpClient();
            // No await: the form belongs to this thread and is disposed here; the request runs off it.
            Assert.Contains("\"status\":\"ok\"", Task.Run(() => http.GetStringAsync(api.BoundPrefix + "health")).Result);
        }
        finally { api.Stop(); }
    });
}
