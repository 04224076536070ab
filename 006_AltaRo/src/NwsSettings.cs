using System.Text.Json;

namespace AltaRo;

/// <summary>
/// アプリの設定（設定.json）。いまはNWSサーバーの住所だけを持つ。
/// 環境変数 BRILEVIO_SERVER_URL があれば、そちらを使う。
/// </summary>
public sealed class NwsSettings
{
    public const string FileName = "設定.json";
    public const string ServerUrlVariable = "BRILEVIO_SERVER_URL";

    /// <summary>NWSサーバーの住所。決まっていなければ空。</summary>
    public string? ServerUrl { get; set; } = "";

    /// <summary>アプリの設定を読む。無ければ空の設定。</summary>
    public static NwsSettings Load(string appName)
    {
        var path = NwsPaths.SharedFile(appName, FileName);
        var settings = File.Exists(path)
            ? JsonSerializer.Deserialize<NwsSettings>(File.ReadAllText(path)) ?? new NwsSettings()
            : new NwsSettings();
        var env = Environment.GetEnvironmentVariable(ServerUrlVariable);
        if (!string.IsNullOrWhiteSpace(env)) settings.ServerUrl = env.Trim();
        return settings;
    }

    /// <summary>共通ログイン（起動した側）から渡されたサーバーの住所。無ければ null。</summary>
    public static string? ServerUrlFromLauncher()
    {
        var env = Environment.GetEnvironmentVariable(ServerUrlVariable);
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
        try
        {
            var url = Load("共通ログイン").ServerUrl?.Trim();
            return string.IsNullOrEmpty(url) ? null : url;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
