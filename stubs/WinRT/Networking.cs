// Stand-in for Windows networking (WinRT, Windows only; see README).
namespace Windows.Networking;

public sealed class HostName
{
    public HostName(string hostName)
    {
        RawName = hostName;
    }

    public string RawName { get; }
}
