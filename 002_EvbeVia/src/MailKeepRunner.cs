using System.Diagnostics;
using AltaRo;
using LandeRia.Storage;
using LandeRia.Wpf;

namespace EvbeVia;

/// <summary>
/// AIメール（009）を、手元の許可がある間だけ動かし続けます。
/// 玄関を閉じた後は、画面なしの玄関（--mail-only）が引き継ぎます。
/// </summary>
public sealed class MailKeepRunner(SqliteAuthSessionAuthority authority, AppLaunchManifest manifest, string baseDirectory)
{
    public const string MailAppId = "brilevio.customer-mail-ai";
    int? 利用者;
    CentralSessionContext? 会期;

    public Task BeginAfterLoginAsync(CentralSessionContext session, int userId, bool use)
    {
        利用者 = userId;
        会期 = session;
        if (use) MailKeep.Remember(userId);
        AppLog.Write("AIメール：サインインの後に" + (use ? "動かす" : "止める"));
        return Task.Run(() => Apply(use));
    }

    /// <summary>手元の許可を見直して、動かすか止めるかをそろえます。</summary>
    public Task TickAsync() =>
        Task.Run(() => Apply(利用者 is { } u && authority.IsAppAllowed(u, MailAppId)));

    void Apply(bool use)
    {
        var exe = ExePath();
        var running = exe is null ? [] : Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
        if (use && running.Length == 0)
        {
            if (exe is null) throw new InvalidDataException("AIメールが入っていません");
            // AIメールは共通ログインの引き継ぎ（会期つき）が無いと開かない。画面なしの時は会期が無いので、見張るだけ。
            if (会期 is null || 利用者 is not { } user) { AppLog.Write("AIメール：会期が無いので起こさない"); return; }
            var (_, child) = AppInstallPlaces.Launch(manifest, baseDirectory, authority, user, MailAppId, 会期, null);
            AppLog.Write("AIメール：動かした（番号 " + child.Id + "）");
        }
        else if (!use && running.Length > 0)
        {
            foreach (var p in running) { try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } }
            AppLog.Write("AIメール：許可が無いので止めた");
        }
    }

    string? ExePath() =>
        manifest.Apps.Where(a => a.AppId == MailAppId).Select(a => AppInstallPlaces.ExePath(a.ExecutableRelativePath, baseDirectory))
            .FirstOrDefault(p => p is not null);

    /// <summary>画面なし：控えた利用者の手元の許可がある間だけ、AIメールを動かし続けます。一台に一つだけ。</summary>
    public static void RunMailOnly(string? fixtureAuthRoot, string baseDirectory)
    {
        using var one = new Mutex(true, @"Local\IXVOFEN-mail-only", out var first);
        if (!first) { AppLog.Write("AIメール（画面なし）：もう動いている"); return; }
        var database = new AuthDatabase(fixtureAuthRoot ?? NwsPaths.AuthFolder);
        database.Initialize();
        var authority = new SqliteAuthSessionAuthority(database);
        var runner = new MailKeepRunner(authority, AppLaunchManifest.Load(baseDirectory), baseDirectory)
        { 利用者 = MailKeep.RememberedUser() };
        while (MailKeep.KeepsRunning(id => authority.IsAppAllowed(id, MailAppId)))
        {
            runner.Apply(true);
            Thread.Sleep(MailKeep.CheckEvery);
        }
        runner.Apply(false);
        AppLog.Write("AIメール（画面なし）：手元の許可が無いので終わる");
    }

    /// <summary>玄関を閉じる時に、画面なしの玄関を起こします。</summary>
    public static void StartMailOnly(string[] args)
    {
        if (Environment.ProcessPath is not { } exe) return;
        var start = new ProcessStartInfo(exe) { UseShellExecute = false };
        start.ArgumentList.Add("--mail-only");
        foreach (var a in args) start.ArgumentList.Add(a);
        try { Process.Start(start); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { AppLog.Error("AIメール（画面なし）を起こす", e); }
    }
}
