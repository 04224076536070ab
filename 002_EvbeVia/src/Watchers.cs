using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace EvbeVia;

/// <summary>共有フォルダーで始めたかどうかと、開き直し。</summary>
public static class AuthFolderRecheck
{
    /// <summary>起動の時に使った会社の保存先（試験の時は null のまま）。</summary>
    public static string? StartedWith { get; set; }

    /// <summary>同じ引数で玄関を開き直します。開き直せた時 true（呼んだ側が閉じる）。</summary>
    public static bool Relaunch(string[] args)
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is null) return false;
            var start = new ProcessStartInfo(exe) { UseShellExecute = false };
            foreach (var a in args) start.ArgumentList.Add(a);
            return Process.Start(start) is not null;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            AppLog.Error("開き直し", e);
            return false;
        }
    }
}

/// <summary>しばらく使われなかった会期は、サインインし直してもらいます。</summary>
public static class IdleReloginWatch
{
    public enum Step { Keep, WaitForApps, Relogin }

    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// サーバーが締め切りを言い、その時が来たら、サインインし直し。
    /// プロジェクト管理が開いている間は、あちらが書きかけを残して閉じるのを待ちます。
    /// </summary>
    public static Step Decide(SessionState? state, DateTimeOffset now, bool projectManagementOpen) =>
        state?.ReloginAt is not { } at || at > now ? Step.Keep
        : projectManagementOpen ? Step.WaitForApps
        : Step.Relogin;

    public static void Start(Dispatcher dispatcher, Func<string?> handle, Func<bool> projectManagementOpen,
        Func<IEnumerable<Process>> projectManagementProcesses, Action revokeHandedOut, Action relaunch)
    {
        SessionGate.Handle = handle;
        var done = false;
        var timer = new DispatcherTimer(PollInterval, DispatcherPriority.Background, async (s, _) =>
        {
            if (done) return;
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(10));
            var state = await SessionGate.AskAsync(http, handle(), CancellationToken.None);
            var step = Decide(state, DateTimeOffset.UtcNow, projectManagementOpen());
            if (step == Step.WaitForApps)
                AppLog.Write("使われていない会期：プロジェクト管理が閉じるのを待つ（" +
                    projectManagementProcesses().Count() + " 個）");
            if (step != Step.Relogin) return;
            done = true;
            ((DispatcherTimer)s!).Stop();
            AppLog.Write("使われていない会期：渡した会期を取り消し、サインインし直してもらう");
            revokeHandedOut();
            relaunch();
        }, dispatcher);
        timer.Start();
    }
}

/// <summary>管理者が更新を始めたら、社員のプロジェクト管理を止めます（管理者は対象外）。</summary>
public static class UpdateHoldGate
{
    public const string NoticeText = "管理者がアップデートを始めました。プロジェクト管理は、終わるまで開けません。入力中の物は保存してください。";

    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>待ちに入った時だけ true（続けて待っている間は、もう知らせない）。</summary>
    public static bool StartsHold(bool? holding, bool administrator, bool alreadyHeld) =>
        holding == true && !administrator && !alreadyHeld;

    public static void StartWatch(Dispatcher dispatcher, bool administrator, Func<bool> projectManagementOpen,
        Action revokeProjectManagement, Func<Window> owner)
    {
        if (administrator) return;
        var held = false;
        var timer = new DispatcherTimer(PollInterval, DispatcherPriority.Background, async (_, _) =>
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(10));
            var state = await SessionGate.AskAsync(http, SessionGate.Handle?.Invoke(), CancellationToken.None);
            if (state is null) return;
            if (!StartsHold(state.UpdateHold, administrator, held)) { held = state.UpdateHold == true; return; }
            held = true;
            AppLog.Write("アップデート待ち：プロジェクト管理の会期を取り消す");
            revokeProjectManagement();
            if (projectManagementOpen())
                MessageBox.Show(owner(), NoticeText, "アップデート", MessageBoxButton.OK, MessageBoxImage.Information);
        }, dispatcher);
        timer.Start();
    }
}
