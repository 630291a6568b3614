/*
 * Holds the TPV site's fixed paths and link selector, builds the TPV index URL from a user-typed
 * server address, and recognizes URLs that point at that index.
 */
using System;

namespace BrileVik.Windows.Services;

internal static class TpvWebContract
{
    public const string TpvIndexPath = "/tpv/index.php";
    public const string LoginAction = "accion_auth.php";
    public const string SingleTpvLinkSelector = "#paso2 ul.tpvs li a";

    public static string NormalizeServerUrl(string raw)
    {
        var value = raw.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "https://" + value;
        }

        return value.TrimEnd('/');
    }

    /// <summary>
    /// Blank input yields just TpvIndexPath, which is a relative path.
    /// </summary>
    public static string BuildTpvIndexUrl(string serverUrl)
    {
        return NormalizeServerUrl(serverUrl) + TpvIndexPath;
    }

    /// <summary>
    /// Relative or malformed URLs make the Uri constructor throw, so the result is false. Matching
    /// ignores case and also accepts paths ending in /tpv/.
    /// </summary>
    public static bool IsTpvIndexUrl(string url)
    {
        try
        {
            var uri = new Uri(url);
            var path = uri.AbsolutePath;
            return path.EndsWith(TpvIndexPath, StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/tpv/", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
