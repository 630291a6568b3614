/*
 * Drives the till's login window end to end through TillWindow on its single UI thread. One test
 * fills the login and presses the open button, then checks the saved settings, the injected
 * scripts, the navigated page, the full-screen state and the auto-login script. Other tests post
 * messages from foreign origins, as non-JSON text and as typeless JSON, and expect no reply, and
 * they walk the exit menu, opened by an escape message, through its three choices. Each test
 * creates and disposes its own window, and the Pump calls give page loads and timers time to run
 * between steps.
 */
using System.Text.Json;
using System.Windows.Forms;
using BrileVik.Windows.Services;
using Xunit;

namespace BrileVik.Windows.Tests;

public sealed class OpenTillTests
{
    /// <summary>
    /// Index page the window is expected to open for the bare host name typed in these tests; the
    /// redirect and exit-menu steps navigate back to it.
    /// </summary>
    private const string IndexUrl = "https://tpv.example/tpv/index.php";

    [Fact]
    public void OpeningTheTillSavesNavigatesFullScreenAndLogsIn()
    {
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            int? scriptsAtFirstLoad = null;
            // The ??= records the script count only on the first completed navigation, which
            // proves the bridge script was registered before the page first loaded and was not
            // added afterwards.
            window.WebView.NavigationCompleted += (_, _) => scriptsAtFirstLoad ??= window.Page.DocumentCreatedScripts.Count;

            // The password contains a double quote, so the auto-login script has to escape it. No
            // scheme is typed, and the saved ServerUrl shows that https was added by the window.
            window.OpenTill("tpv.example", "caja1", "pa\"ss");

            // Task.Run keeps the awaited load off this thread's synchronization context while the
            // UI thread blocks on Result.
            var saved = Task.Run(() => new AppSettingsStore().LoadAsync()).Result;
            Assert.Equal(("https://tpv.example", "caja1", "pa\"ss"), (saved.ServerUrl, saved.Username, saved.Password));
            Assert.Equal(new[] { TpvBridgeScripts.BuildInjectedBridgeScript() }, window.Page.DocumentCreatedScripts);
            Assert.Equal(1, scriptsAtFirstLoad);
            // The cookie store is cleared exactly once for this single open.
            Assert.Equal(1, window.Page.CookieManager.DeleteAllCookiesCount);
            Assert.Equal(IndexUrl, window.WebView.Source!.ToString());
            Assert.Equal(FormBorderStyle.None, window.Form.FormBorderStyle);
            // Full screen means borderless, covering the whole screen the form is on, and kept
            // above other windows.
            Assert.Equal(Screen.FromControl(window.Form).Bounds, window.Form.Bounds);
            Assert.True(window.Form.TopMost);
            // The full-screen notice may be on another open form, so the direct children of every
            // open form are searched for its text.
            Assert.Contains(Application.OpenForms.Cast<Form>(), x => x.Controls.Cast<Control>().Any(c => c.Text == "Modo pantalla completa activado"));

            // The first load ran the auto-login with the password as one JSON string.
            var autoLogin = Assert.Single(window.Page.ExecutedScripts);
            // Single fails if no line of the script, or more than one, starts with the password
            // property.
            var passwordLine = autoLogin.Split('\n').Single(x => x.TrimStart().StartsWith("pas: ", StringComparison.Ordinal));
            // The property name and the trailing comma are stripped, and the rest is parsed as a
            // JSON string; the original pa"ss only comes back if the quote was escaped in the
            // script.
            Assert.Equal("pa\"ss", JsonSerializer.Deserialize<string>(passwordLine.Trim()["pas: ".Length..].TrimEnd(',')));
            Assert.Contains("log: \"caja1\"", autoLogin);

            // The login's redirect loads the index again: the single-terminal script runs once.
            window.Page.Navigate(IndexUrl);
            // The second load of the index runs the single-terminal auto-select script, not a
            // second auto-login.
            TillWindow.PumpUntil(() => window.Page.ExecutedScripts.Count == 2);
            Assert.Equal(TpvBridgeScripts.BuildAutoSelectSingleTpvScript(), window.Page.ExecutedScripts[1]);
            window.Page.Navigate(IndexUrl);
            // A third load, pumped for a fixed time, must add no script, because the auto-select
            // runs once per open.
            TillWindow.Pump(200);
            Assert.Equal(2, window.Page.ExecutedScripts.Count);
        });
    }

    [Fact]
    public void AnEmptyServerIsRefusedAndNoPasswordMeansManualLogin()
    {
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            // Whitespace alone counts as an empty server: the open button stays enabled and the
            // web view never appears.
            window.Server.Text = "  ";
            window.OpenButton.PerformClick();
            TillWindow.PumpUntil(() => window.ShowsText("Rellena al menos el servidor."));
            Assert.True(window.OpenButton.Enabled);
            Assert.False(window.WebView.Visible);

            // With no password, neither the first load nor the reload runs any script, because the
            // auto-select only follows an auto-login.
            window.OpenTill("tpv.example", "caja1");
            window.Page.Navigate(IndexUrl);
            TillWindow.Pump(200);
            Assert.Empty(window.Page.ExecutedScripts);
        });
    }

    [Fact]
    public void MessagesFromAnotherOriginOrWithoutTypeAreDropped()
    {
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            window.OpenTill("tpv.example");
            // This is a well-formed print request with an empty address. If it got through, it
            // would be answered, so any posted reply means a filter let it pass.
            const string print = "{\"type\":\"brimedor.epos.print\",\"requestId\":\"r1\",\"payload\":{\"address\":\"\"}}";

            // Rejected in turn are another host, the till's host over http instead of https, a
            // frame on another host, text that is not JSON, and JSON with no type.
            window.Page.PostMessageFromPage("https://otro.example/tpv/index.php", print);
            window.Page.PostMessageFromPage("http://tpv.example/tpv/index.php", print);
            window.Page.AddFrame().PostMessageFromPage("https://otro.example/", print);
            window.Page.PostMessageFromPage(IndexUrl, "no es json");
            window.Page.PostMessageFromPage(IndexUrl, "{\"requestId\":\"r1\",\"payload\":{\"address\":\"\"}}");
            TillWindow.Pump(300);
            // None of the five posts may produce a reply to the page.
            Assert.Empty(window.Page.PostedWebMessages);
            Assert.Contains("Mensaje ignorado de origen no TPV", File.ReadAllText(DiagnosticLogService.CurrentLogFile));

            // The same message from the till's origin, here from a frame, is answered.
            var reply = JsonDocument.Parse(window.PostFromPage(print, fromFrame: true)).RootElement;
            Assert.Equal("r1", reply.GetProperty("requestId").GetString());
        });
    }

    [Fact]
    public void TheExitMenuContinuesLeavesFullScreenOrReturnsToTheLogin()
    {
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            // These are the bounds before opening, used to check that leaving full screen restores
            // the windowed size.
            var windowedBounds = window.Form.Bounds;
            const string escape = "{\"type\":\"brimedor.host.escape\"}";

            window.OpenTill("tpv.example");
            // Returning to the login hides the page and gives back a visible, enabled open button.
            OpenExitMenu(window, escape);
            window.ButtonWithText("Volver al login").PerformClick();
            Assert.True(window.OpenButton.Visible && window.OpenButton.Enabled);
            Assert.False(window.WebView.Visible);

            window.OpenTill("tpv.example");
            OpenExitMenu(window, escape);
            // Continuing only closes the menu, so the window stays borderless.
            window.ButtonWithText("Continuar").PerformClick();
            Assert.False(window.ShowsText("Opciones de salida"));
            Assert.Equal(FormBorderStyle.None, window.Form.FormBorderStyle);

            OpenExitMenu(window, escape);
            // Leaving full screen restores the earlier bounds and a fixed border while the page
            // stays visible.
            window.ButtonWithText("Salir de pantalla completa").PerformClick();
            Assert.Equal(windowedBounds, window.Form.Bounds);
            Assert.Equal(FormBorderStyle.FixedSingle, window.Form.FormBorderStyle);
            Assert.True(window.WebView.Visible);
        });
    }

    private static void OpenExitMenu(TillWindow window, string escape)
    {
        // Escapes less than 350 ms apart count as one key press.
        TillWindow.Pump(400);
        // The escape is posted with the page's current source so that it passes the origin check.
        window.Page.PostMessageFromPage(window.WebView.Source!.ToString(), escape);
        TillWindow.PumpUntil(() => window.ShowsText("Opciones de salida"));
    }
}
