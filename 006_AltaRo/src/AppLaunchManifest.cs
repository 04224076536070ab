/*
 * Reads a JSON list of launchable apps from a given folder and turns an app id into a full
 * executable path that must stay inside that folder. Load turns read, access and parse failures
 * into InvalidDataException, and Target is called on the loaded list.
 */
using System.Text.Json;

namespace AltaRo;

/// <summary>
/// 入口（共通ログイン）から開けるアプリの一覧。入れた場所の app-launch-manifest.json に置く。
/// 無い・読めない時は InvalidDataException（入口はそれを「アプリが見つかりません」と出す）。
/// </summary>
public sealed class AppLaunchManifest
{
    public const string FileName = "app-launch-manifest.json";

    public List<App> Apps { get; set; } = new();

    /// <summary>一覧の1件：アプリの名札と、入れた場所からの実行ファイルの位置。</summary>
    public sealed record App(string AppId, string ExecutableRelativePath);

    public static AppLaunchManifest Load(string baseDirectory)
    {
        try
        {
            // Property names match case-insensitively. A file holding only JSON null deserializes
            // to null and is reported the same way as a missing file.
            var m = JsonSerializer.Deserialize<AppLaunchManifest>(File.ReadAllText(Path.Combine(baseDirectory, FileName)),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException(FileName);
            // A JSON "Apps": null would leave the list null, so it is reset here and Target can
            // always search it.
            m.Apps ??= new();
            return m;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new InvalidDataException(FileName, e);
        }
    }

    /// <summary>開く先。一覧に無い・入れた場所の外を指すときは InvalidOperationException。</summary>
    public AppLaunchTarget Target(string baseDirectory, string appId)
    {
        // Ids compare ordinally. Two entries with the same id make SingleOrDefault itself throw
        // InvalidOperationException.
        var app = Apps.SingleOrDefault(a => a.AppId == appId)
            ?? throw new InvalidOperationException($"{appId} は一覧にありません。");
        // The trailing separator keeps a sibling such as C:\App2 from passing as inside C:\App.
        var root = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var exe = Path.GetFullPath(Path.Combine(root, app.ExecutableRelativePath));
        // A relative path like ..\x.exe resolves outside root and is refused here. So is a rooted
        // path, which Path.Combine takes as it stands.
        if (!exe.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{appId} の場所が、入れた場所の外を指しています。");
        return new AppLaunchTarget(app.AppId, exe);
    }
}

/// <summary>開くアプリと、その実行ファイル。</summary>
public sealed record AppLaunchTarget(string AppId, string ExecutablePath);
