using System.Windows;

namespace JalvoVo;

/// <summary>
/// 改善・指摘機能の生存だけに閉じた最小表示条件。
/// 特定アプリの識別や質問本文を持たず、表示とWindow終了の判断だけを持つ。
/// </summary>
public static class ImproveLifetimePolicy
{
    /// <summary>EXE-2162：明示的に終える場所（<see cref="ShutdownMode.OnExplicitShutdown"/>）はそのまま。
    /// それ以外は、質問の窓を開いている間、最後の窓が閉じるまで終わらせない。</summary>
    public static ShutdownMode WhileOpen(ShutdownMode original)
        => original == ShutdownMode.OnExplicitShutdown ? original : ShutdownMode.OnLastWindowClose;

    /// <summary>
    /// 質問の窓を閉じた後、本体の窓が残っていれば元の条件へ戻す。
    /// 残っていなければ開いている間の条件のままにする。
    /// </summary>
    public static ShutdownMode AfterClose(ShutdownMode original, bool productWindowStillOpen)
        => productWindowStillOpen ? original : WhileOpen(original);
}
