using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace EvbeVia;

/// <summary>サーバーが言う版（GET api/v3/desktop/version?app=…）と、手元の版。</summary>
public sealed record UpdateCheck(string Local, string? Latest, string? Minimum, IReadOnlyList<string> Changes)
{
    public bool TooOld => Minimum is { Length: > 0 } && VersionOrder.Instance.Compare(Local, Minimum) < 0;
    public bool Newer => Latest is { Length: > 0 } && VersionOrder.Instance.Compare(Local, Latest) < 0;
}

/// <summary>メニューに出す更新の帯。</summary>
public sealed record UpdateNotice(string Title, string Why, NoticeLevel Level);

/// <summary>玄関（IXVOFEN 一式）の更新。</summary>
public static class DesktopUpdate
{
    public const string VersionPath = "api/v3/desktop/version";
    public const string SetupPath = "api/v3/desktop/setup";
    public const string ManualRoute = "api/v3/desktop/manual";

    /// <summary>サーバーの版を読みます。読めない所は null。</summary>
    public static UpdateCheck Read(string json, string local)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return new UpdateCheck(local, null, null, []);
            string? Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var changes = root.TryGetProperty("changes", out var c) && c.ValueKind == JsonValueKind.Array
                ? c.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
                : new List<string>();
            return new UpdateCheck(local, Text("latestVersion"), Text("minimumVersion"), changes);
        }
        catch (JsonException) { return new UpdateCheck(local, null, null, []); }
    }

    /// <summary>サーバーに版を聞きます。届かない時は null。</summary>
    public static async Task<UpdateCheck?> CheckAsync(string localVersion, string app = "desktop", CancellationToken cancel = default)
    {
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(10));
            using var response = await http.GetAsync(VersionPath + "?app=" + Uri.EscapeDataString(app), cancel);
            if (!response.IsSuccessStatusCode) return null;
            return Read(await response.Content.ReadAsStringAsync(cancel), localVersion);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
        {
            AppLog.Write("更新：版を聞けなかった " + e.GetType().Name);
            return null;
        }
    }

    /// <summary>帯を出すか。サーバーが答えない時と、新しい版が無い時は出しません。</summary>
    public static UpdateNotice? NoticeFor(UpdateCheck? check) =>
        check is null ? null
        : check.TooOld ? new UpdateNotice("新しい版に更新してください", "この版（" + check.Local + "）は、まもなく使えなくなります", NoticeLevel.Caution)
        : check.Newer ? new UpdateNotice("新しい版（" + check.Latest + "）があります", "［更新する］を押すと入れ替えます", NoticeLevel.Info)
        : null;

    /// <summary>setup を受け取り、入れ替えを始めます。入れ替わった後の最初のメニューに知らせを出します。</summary>
    public static async Task RunAsync(string localVersion)
    {
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromMinutes(5));
            var bytes = await http.GetByteArrayAsync(SetupPath);
            var setup = Path.Combine(Path.GetTempPath(), "ixvofen-setup.exe");
            await File.WriteAllBytesAsync(setup, bytes);
            PendingBanner = "新しい版に入れ替えました（前の版 " + localVersion + "）。";
            var start = new ProcessStartInfo(setup) { UseShellExecute = false };
            start.ArgumentList.Add("/update");
            start.ArgumentList.Add(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            Process.Start(start)?.Dispose();
            Application.Current?.Shutdown();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException
            or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            PendingBanner = null;
            AppLog.Error("更新", e);
            FrontDialog.Show("新しい版を受け取れませんでした。少し待ってから、もう一度押してください。",
                "更新", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>手順書の場所（サーバーの上）。</summary>
    public static string ManualPath(bool administrator) =>
        (ServerHttp.ServerUrl() ?? "") + ManualRoute + (administrator ? "?for=admin" : "");

    public static async Task<bool> ManualExists(string path, CancellationToken cancel)
    {
        if (!Uri.TryCreate(path, UriKind.Absolute, out var uri)) return false;
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(5));
            using var response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, uri), cancel);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException) { return false; }
    }

    public static void OpenManual(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { AppLog.Error("手順書", e); }
    }

    /// <summary>入れ替えの後、最初のメニューに添える一言（%LOCALAPPDATA%\IXVOFEN\再起動の知らせ.txt）。null で消します。</summary>
    public static string? PendingBanner
    {
        get
        {
            try { return File.Exists(BannerFile) ? File.ReadAllText(BannerFile).Trim() is { Length: > 0 } t ? t : null : null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }
        set
        {
            try
            {
                if (value is null) { File.Delete(BannerFile); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(BannerFile)!);
                File.WriteAllText(BannerFile, value, new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public static string BannerFile { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVOFEN", "再起動の知らせ.txt");
}

/// <summary>プロジェクト管理の新しい版（共有先に置かれ、版はサーバーが言う）。</summary>
public static class SharedUpdate
{
    static Task<UpdateCheck?>? サーバーの版;

    /// <summary>最後に動かした setup（見張れない時は null）。</summary>
    public static Process? LastStarted { get; set; }

    /// <summary>入っているアプリの版：exe の所のバージョン.txt、無ければ exe の版。</summary>
    public static string? InstalledVersion(string exe)
    {
        try
        {
            var text = Path.Combine(Path.GetDirectoryName(exe) ?? "", "バージョン.txt");
            if (File.Exists(text)) return File.ReadAllText(text).Trim().TrimStart('\uFEFF') is { Length: > 0 } v ? v : null;
            return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).ProductVersion : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>サインインの後、裏でプロジェクト管理の版をサーバーに聞いておきます。</summary>
    public static void PrefetchServerVersion() =>
        サーバーの版 = DesktopUpdate.CheckAsync("", "project-management");

    /// <summary>共有先に、入っている版より新しい版があるか。サーバーの答えが 3 秒で来ない時は「無い」。</summary>
    public static bool HasNewerOnShare(string? dataFolder, string installed)
    {
        if (string.IsNullOrWhiteSpace(dataFolder) || サーバーの版 is not { } asked) return false;
        if (!asked.Wait(TimeSpan.FromSeconds(3)) || asked.Result?.Latest is not { Length: > 0 } latest) return false;
        return VersionOrder.Instance.Compare(latest, installed) > 0;
    }

    /// <summary>入れ直しを断るボタンの字。古すぎる時は断れません（null）。</summary>
    public static string? CancelButton(bool tooOld) => tooOld ? null : "あとで";
}

/// <summary>プロジェクト管理を一押しで入れ替えた後の知らせ。</summary>
public static class UpdateOneClick
{
    public static async Task<IReadOnlyList<string>> PmChanges(CancellationToken cancel) =>
        (await DesktopUpdate.CheckAsync("", "project-management", cancel))?.Changes ?? [];

    public static string StaffDoneText(IReadOnlyList<string> changes) =>
        "プロジェクト管理を新しい版にしました。" +
        (changes.Count == 0 ? "" : "\n\n変わったこと：\n" + string.Join("\n", changes.Select(c => "・" + c)));
}
