namespace EvbeVia;

/// <summary>
/// PC診断を「調べ終えた」か。PC診断が %LOCALAPPDATA%\IXVOFEN\導入手順\ に置く印
/// （PC診断_調べ終えた_{利用者}.txt、IXVOFEN_TEST_LOCAL で場所を替えられる）を見ます。
/// </summary>
public static class PcDiagnosticDone
{
    /// <summary>一回の起動：誰が、いつ開いたか。</summary>
    public sealed record Launch(Guid UserId, DateTime StartedUtc);

    /// <summary>これより早く閉じたら、調べずに閉じたとみなします。</summary>
    public static TimeSpan QuickExit { get; } = TimeSpan.FromSeconds(10);

    /// <summary>印のありさまが変わった時（メニューが見直す）。</summary>
    public static event Action? Changed;

    public static string MarkPath(Guid userId) => Path.Combine(
        Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL") is { } t && !string.IsNullOrWhiteSpace(t)
            ? t.Trim() : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXVOFEN", "導入手順", "PC診断_調べ終えた_" + userId.ToString("D") + ".txt");

    /// <summary>
    /// この回で調べ終えたか：印がこの回を開いた後に書かれていれば true。
    /// 短すぎる回と、利用者の分からない回は「終えていない」。
    /// </summary>
    public static bool CheckFinished(Launch? launch, DateTime nowUtc, bool openedLongEnough)
    {
        if (launch is null || launch.UserId == Guid.Empty) return false;
        var path = MarkPath(launch.UserId);
        var finished = openedLongEnough && File.Exists(path)
            && File.GetLastWriteTimeUtc(path) >= launch.StartedUtc && File.GetLastWriteTimeUtc(path) <= nowUtc.AddMinutes(1);
        AppLog.Write("PC診断：閉じた（" + (finished ? "調べ終えた" : openedLongEnough ? "印なし" : "すぐ閉じた") + "）");
        return finished;
    }

    public static void RaiseChanged() => Changed?.Invoke();
}
