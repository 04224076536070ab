namespace EvbeVia;

/// <summary>中央サーバーへの HttpClient。行き先は設定（NwsSettings の ServerUrl）から。</summary>
public static partial class ServerHttp
{
    /// <summary>ServerHttp.Settings.cs が設定から読みます。</summary>
    static partial void ReadServerUrl(ref string? url);

    /// <summary>サーバーの URL（末尾の / 付き）。決まっていない時は null。</summary>
    public static string? ServerUrl()
    {
        string? url = null;
        ReadServerUrl(ref url);
        return string.IsNullOrWhiteSpace(url) ? null : url.TrimEnd('/') + "/";
    }

    /// <summary>BaseAddress はサーバーの URL。決まっていない時は BaseAddress なし（呼ぶと InvalidOperationException）。</summary>
    public static HttpClient Create(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        if (ServerUrl() is { } url) http.BaseAddress = new Uri(url);
        return http;
    }
}
