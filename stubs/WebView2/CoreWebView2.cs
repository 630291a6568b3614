// Stand-in for the WebView2 (Edge) browser core, which needs the Edge runtime on Windows (see
// README). No page loads and no script runs: scripts and posted messages are kept in lists, and the
// page's side is played by the public Post...FromPage and AddFrame calls.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2EnvironmentOptions
{
}

public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder = null,
        string? userDataFolder = null,
        CoreWebView2EnvironmentOptions? options = null)
    {
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public sealed class CoreWebView2Settings
{
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public sealed class CoreWebView2CookieManager
{
    public int DeleteAllCookiesCount { get; private set; }

    public void DeleteAllCookies()
    {
        DeleteAllCookiesCount++;
    }
}

public sealed class CoreWebView2
{
    private readonly Action<string> _navigate;

    internal CoreWebView2(Action<string> navigate)
    {
        _navigate = navigate;
    }

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public event EventHandler<CoreWebView2FrameCreatedEventArgs>? FrameCreated;

    public CoreWebView2Settings Settings { get; } = new();

    public CoreWebView2CookieManager CookieManager { get; } = new();

    /// <summary>
    /// Scripts that a real browser would run at the start of every document.
    /// </summary>
    public List<string> DocumentCreatedScripts { get; } = new();

    public List<string> ExecutedScripts { get; } = new();

    /// <summary>
    /// The JSON that the host posted to the page, oldest first.
    /// </summary>
    public List<string> PostedWebMessages { get; } = new();

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        DocumentCreatedScripts.Add(javaScript);
        return Task.FromResult(DocumentCreatedScripts.Count.ToString());
    }

    public void Navigate(string uri)
    {
        _navigate(uri);
    }

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        ExecutedScripts.Add(javaScript);
        return Task.FromResult("null");
    }

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        lock (PostedWebMessages)
        {
            PostedWebMessages.Add(webMessageAsJson);
        }
    }

    /// <summary>
    /// Plays the page: a document at <paramref name="source"/> posts a message to the host.
    /// </summary>
    public void PostMessageFromPage(string source, string webMessageAsJson)
    {
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, webMessageAsJson));
    }

    /// <summary>
    /// Plays the page adding an iframe; its messages are raised with the frame's own call.
    /// </summary>
    public CoreWebView2Frame AddFrame()
    {
        var frame = new CoreWebView2Frame();
        FrameCreated?.Invoke(this, new CoreWebView2FrameCreatedEventArgs(frame));
        return frame;
    }
}

public sealed class CoreWebView2Frame
{
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public void PostMessageFromPage(string source, string webMessageAsJson)
    {
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, webMessageAsJson));
    }
}

public enum CoreWebView2WebErrorStatus
{
    Unknown = 0
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
    {
        Source = source;
        WebMessageAsJson = webMessageAsJson;
    }

    public string Source { get; }

    public string WebMessageAsJson { get; }
}

public sealed class CoreWebView2FrameCreatedEventArgs : EventArgs
{
    internal CoreWebView2FrameCreatedEventArgs(CoreWebView2Frame frame)
    {
        Frame = frame;
    }

    public CoreWebView2Frame Frame { get; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
    {
        IsSuccess = isSuccess;
        WebErrorStatus = webErrorStatus;
    }

    public bool IsSuccess { get; }

    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}
