using System.Diagnostics;
using AltaRo;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;

namespace EvbeVia;

/// <summary>直前の起動で、押した人に返す言葉（無ければ null）。</summary>
public static class AppLaunchReport
{
    public static string? Last { get; set; }
}

/// <summary>アプリが入っている所と、開けなかった時の言葉。</summary>
public static partial class AppInstallPlaces
{
    /// <summary>探す順：この玄関の所、入れる先（IXVOFEN_SETUP_ROOT か C:\IXVOFEN）、利用者の Programs\IXVOFEN。</summary>
    public static IReadOnlyList<string> Roots(string baseDirectory)
    {
        var setupRoot = Environment.GetEnvironmentVariable("IXVOFEN_SETUP_ROOT") is { Length: > 0 } r ? r : @"C:\IXVOFEN";
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IXVOFEN");
        return new[] { baseDirectory, setupRoot, programs }
            .Where(x => x.Length > 0)
            .Select(x => Path.GetFullPath(x).TrimEnd(Path.DirectorySeparatorChar))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>アプリの exe の道。最初に見つかった所、どこにも無ければ null。</summary>
    public static string? ExePath(string relativePath, string baseDirectory) =>
        Roots(baseDirectory).Select(r => Path.Combine(r, relativePath)).FirstOrDefault(File.Exists);

    /// <summary>
    /// アプリを、共通ログインの引き継ぎを付けて起こす：一覧（AppLaunchManifest）の位置を入っている所から探し、
    /// 手元の名簿に会期を出して渡します。開く画面は IXVOFEN_A03_OPEN で渡します。
    /// 一覧に無い時は InvalidDataException、どこにも入っていない時は FileNotFoundException、許可が無い時は InvalidOperationException。
    /// </summary>
    public static (IssuedAuthSession Session, Process Child) Launch(AppLaunchManifest manifest, string baseDirectory,
        SqliteAuthSessionAuthority authority, int userId, string appId, CentralSessionContext? central, string? open,
        string? localFolder = null)
    {
        var relative = manifest.Apps.FirstOrDefault(a => a.AppId == appId)?.ExecutableRelativePath
            ?? throw new InvalidDataException("manifest-has-no-" + appId);
        var root = Roots(baseDirectory).FirstOrDefault(r => File.Exists(Path.Combine(r, relative)))
            ?? throw new FileNotFoundException("app-not-installed", relative);
        var target = manifest.Target(root, appId);
        var session = authority.Issue(userId, appId, TimeSpan.FromHours(new LoginPolicy().SessionHours));
        // 子は起こした時の環境を受け継ぐので、起こす間だけ開く画面を置く。
        var before = Environment.GetEnvironmentVariable(Program.A03OpenVariable);
        Environment.SetEnvironmentVariable(Program.A03OpenVariable, open);
        // AIメールは、共通ログインから開く時に接続方式を渡す（通常は Outlook）。渡さないと AIメールは開かずに終わる。
        IReadOnlyList<string>? arguments = appId == "brilevio.customer-mail-ai" ? ["--MailAdapter=outlook"] : null;
        try { return (session, AuthenticatedAppLauncher.Launch(target, session, central, arguments, localFolder)); }
        finally { Environment.SetEnvironmentVariable(Program.A03OpenVariable, before); }
    }

    /// <summary>いちばん新しい版（版を読めたものの中から）。</summary>
    public static string? PickNewest(IEnumerable<(string Path, string? Version)> installed) =>
        installed.Select(x => x.Version).Where(v => v is { Length: > 0 })
            .OrderByDescending(v => v!, VersionOrder.Instance).FirstOrDefault();

    public static string LaunchFailedMessage(string label) =>
        label + "を開けませんでした。少し待ってから、もう一度押してください。続く時は会社の管理者にご連絡ください。";

    public static string NotInstalledMessage(string appId, string label, bool administrator) =>
        label + "がこの PC に入っていません。" + (administrator
            ? "「ixvofen-setup.exe」で入れ直してください。"
            : "会社の管理者にご連絡ください。");
}

/// <summary>版の字（例 A01.0012.A0003）を、数字の並びで比べます。</summary>
public sealed class VersionOrder : IComparer<string>
{
    public static readonly VersionOrder Instance = new();

    public int Compare(string? x, string? y)
    {
        var a = Numbers(x); var b = Numbers(y);
        for (var i = 0; i < Math.Max(a.Count, b.Count); i++)
        {
            var c = (i < a.Count ? a[i] : 0).CompareTo(i < b.Count ? b[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    static List<long> Numbers(string? v) =>
        System.Text.RegularExpressions.Regex.Matches(v ?? "", @"\d+").Select(m => long.Parse(m.Value)).ToList();
}
