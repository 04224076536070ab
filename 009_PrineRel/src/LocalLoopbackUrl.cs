namespace PrineRel;

/// <summary>The address this service listens on: only plain http on this machine's loopback.</summary>
public static class LocalLoopbackUrl
{
    /// <summary>The address the browser is opened at.</summary>
    public const string Default = "http://127.0.0.1:5093";

    /// <summary>
    /// Hands back the given URL unchanged when it is http://127.0.0.1:PORT or http://localhost:PORT
    /// with nothing after the port; anything else, or nothing, gives Default.
    /// </summary>
    public static string Resolve(string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured)
            || !Uri.TryCreate(configured, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp
            || !uri.IsLoopback
            || uri.Host is not ("127.0.0.1" or "localhost")
            || uri.IsDefaultPort
            || uri.UserInfo.Length > 0
            || uri.PathAndQuery != "/"
            || uri.Fragment.Length > 0)
        {
            return Default;
        }
        return configured;
    }
}
