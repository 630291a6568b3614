/*
 * Tests the serial scale path. ScalePeer plays the scale on a pseudo-terminal, the window reads
 * that port once the scale is enabled, and WeightDisplay connects to the WebSocket on local port
 * 8075 to receive each weight as JSON. Weights arrive scaled by 1000 as integer text: for example,
 * 01.250 becomes 1250 and -0.005 becomes -5. The TPV0 TYPE A option makes the window poll the port
 * and parse framed replies. The socket and the port are checked before opening, while open and
 * after returning to the login, and a last test checks which data bits are chosen from saved
 * settings.
 */
using System.Diagnostics;
using System.Net.Sockets;
using BrileVik.Windows.Models;
using BrileVik.Windows.Services;
using Xunit;

namespace BrileVik.Windows.Tests;

public sealed class ScaleTests
{
    /// <summary>
    /// Opens the till on localhost with the scale enabled on the given port; the caller owns the
    /// returned window and disposes it.
    /// </summary>
    private static TillWindow OpenWithScale(string portName, bool tpv0TypeA = false)
    {
        var window = new TillWindow();
        window.EnableScale.Checked = true;
        window.ScalePort.SelectedItem = portName;
        window.Tpv0TypeA.Checked = tpv0TypeA;
        window.OpenTill("localhost");
        return window;
    }

    /// <summary>
    /// Builds the expected WebSocket message for a weight, including the client version the host
    /// reports.
    /// </summary>
    private static string Weight(string weight) => $"{{\"weight\":\"{weight}\",\"client\":{{\"appVersion\":\"0.4.17\"}}}}";

    [Fact]
    public void TheScalesWeightReachesThePage()
    {
        using var scale = new ScalePeer();
        TillWindow.OnUiThread(() =>
        {
            using var window = OpenWithScale(scale.PortName);
            // The display connects only after opening, because the listener exists only while the
            // till is open.
            using var display = new WeightDisplay();

            // The receive is started before the frame is written, then waited on while the UI
            // thread keeps pumping.
            var next = display.NextMessage();
            // Leading spaces and the CRLF are dropped, so 01.250 becomes 1250.
            scale.Send("  01.250\r\n");
            Assert.Equal(Weight("1250"), WeightDisplay.Wait(next));

            // The same weight again sends nothing, so the next message is the new weight.
            next = display.NextMessage();
            scale.Send("  01.250\r\n");
            TillWindow.Pump(300);
            // For -0.005 the sign is kept and the leading zeros vanish, giving -5.
            scale.Send("-0.005\r\n");
            Assert.Equal(Weight("-5"), WeightDisplay.Wait(next));
        });
    }

    [Fact]
    public void Tpv0TypeAPollsReadsFramesAndFallsBackToZero()
    {
        using var scale = new ScalePeer();
        TillWindow.OnUiThread(() =>
        {
            using var window = OpenWithScale(scale.PortName, tpv0TypeA: true);
            using var display = new WeightDisplay();
            // Waits until the window's poll has been written to the port before answering it.
            TillWindow.PumpUntil(() => scale.FromPort.Contains("$$"));

            var next = display.NextMessage();
            // A frame is CR, a status byte, the weight text, CR and a NUL.
            scale.Send("\rA  01.250\r\0");
            Assert.Equal(Weight("1250"), WeightDisplay.Wait(next));

            // Another status byte with blank data is a real zero once a weight was shown.
            next = display.NextMessage();
            scale.Send("\r_        \r\0");
            Assert.Equal(Weight("0"), WeightDisplay.Wait(next));

            next = display.NextMessage();
            scale.Send("\rB  00.500\r\0");
            Assert.Equal(Weight("500"), WeightDisplay.Wait(next));

            // With no valid frame for about a second, the weight falls back to zero.
            var silentSince = DateTime.UtcNow;
            // No frame is sent here, so the zero comes from the timeout; the elapsed time must
            // fall between 0.7 and 3 seconds.
            Assert.Equal(Weight("0"), WeightDisplay.Wait(display.NextMessage()));
            Assert.InRange((DateTime.UtcNow - silentSince).TotalMilliseconds, 700, 3000);
        });
    }

    [Fact]
    public void TheScaleNeedsAPortAndStopsWithTheLogin()
    {
        using var scale = new ScalePeer();
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            window.EnableScale.Checked = true;
            // Index 0 is not a usable port, so the open is refused with a message and nothing
            // listens on 8075.
            window.ScalePort.SelectedIndex = 0;
            window.Server.Text = "localhost";
            window.OpenButton.PerformClick();
            TillWindow.PumpUntil(() => window.ShowsText("La báscula está activa, pero no hay puerto COM seleccionado."));
            Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", 8075));

            window.ScalePort.SelectedItem = scale.PortName;
            window.OpenTill("localhost");
            // The connection now succeeds, and HasOpen confirms that this process holds the
            // pseudo-terminal open.
            new TcpClient().Connect("127.0.0.1", 8075);
            Assert.True(HasOpen(scale.PortName));

            TillWindow.Pump(400);
            window.Page.PostMessageFromPage(window.WebView.Source!.ToString(), "{\"type\":\"brimedor.host.escape\"}");
            TillWindow.PumpUntil(() => window.ShowsText("Opciones de salida"));
            window.ButtonWithText("Volver al login").PerformClick();
            // Returning to the login closes both the WebSocket listener and the serial port.
            Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", 8075));
            Assert.False(HasOpen(scale.PortName));
        });
    }

    [Fact]
    public async Task WeightsAreNormalizedAndDataBitsChosen()
    {
        // Saved data bits of 0 must show the default of 8.
        await new AppSettingsStore().SaveAsync(new SavedLoginSettings { ScaleDataBits = 0 });
        using var scale = new ScalePeer();
        TillWindow.OnUiThread(() =>
        {
            using var window = OpenWithScale(scale.PortName);
            Assert.Equal("8", window.ScaleDataBits.SelectedItem);
            using var display = new WeightDisplay();

            // No digits after a weight is a real zero; a minus counts only in front.
            foreach (var (frame, weight) in new[] { ("ST,GS,+  0.350kg\r\n", "350"), ("---\n", "0"), ("1-2\n", "12"), ("0.000\n", "0"), ("-01.0\n", "-10") })
            {
                // For example, ST,GS,+  0.350kg gives 350 because the prefix, the plus sign and
                // the unit are ignored, and 0.350 times 1000 is 350.
                var next = display.NextMessage();
                scale.Send(frame);
                Assert.Equal(Weight(weight), WeightDisplay.Wait(next));
            }
        });

        // 7 is kept; a value other than 7 or 8 shows the default 8.
        await new AppSettingsStore().SaveAsync(new SavedLoginSettings { ScaleDataBits = 7 });
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            Assert.Equal("7", window.ScaleDataBits.SelectedItem);
        });
        await new AppSettingsStore().SaveAsync(new SavedLoginSettings { ScaleDataBits = 6 });
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            Assert.Equal("8", window.ScaleDataBits.SelectedItem);
        });
    }

    private static bool HasOpen(string device)
    {
        // Resolves the link socat created to the real device, then looks for that target among
        // this process's file descriptor links under /proc.
        var target = Run("readlink", $"-f {device}").Trim();
        return Run("ls", $"-l /proc/{Process.GetCurrentProcess().Id}/fd").Split('\n').Any(x => x.EndsWith(" -> " + target, StringComparison.Ordinal));
    }

    /// <summary>
    /// Runs a command and returns its whole standard output once it has exited.
    /// </summary>
    private static string Run(string command, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
