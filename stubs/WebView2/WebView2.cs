// Stand-in for the WebView2 (Edge) browser control, which needs the Edge runtime on Windows (see
// README). A plain control that paints the URL it was sent to; Navigate raises NavigationCompleted
// (success) afterwards on the UI thread.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Uri? Source { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(Navigate);
        return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, Source?.ToString() ?? string.Empty, Font, ClientRectangle, ForeColor);
    }

    private void Navigate(string uri)
    {
        Source = new Uri(uri);
        Invalidate();
        var context = SynchronizationContext.Current ?? new SynchronizationContext();
        context.Post(
            _ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown)),
            null);
    }
}
