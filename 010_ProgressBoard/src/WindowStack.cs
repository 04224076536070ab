using System;
using System.Windows;
using AltaRo.Wpf;

namespace ProgressBoard;

/// <summary>
/// 画面は常に1つずつ前に出る / WindowStack — one behind another.
///
/// 隠す／呼び戻すは、どの画面を開いた直後にも決まりを当てる仕組み（WindowRule）が勤める
/// </summary>
public static class WindowStack
{
    /// <summary>窓の重ね方の決まりを使うか（アプリが切り替える）/ Whether window presentation rule is enabled.</summary>
    public static bool Enabled
    {
        // Shares WindowRule's switch, so turning off either one turns off both.
        get => WindowRule.Enabled;
        set => WindowRule.Enabled = value;
    }

    /// <summary>
    /// 窓をオーナーの上にダイアログとして出す。オーナーが最大化なら、窓も最大化する
    /// / ShowDialogHidingOwner: the child is shown as a dialog over its owner, maximized
    /// when the owner is.
    /// </summary>
    public static bool? ShowDialogHidingOwner(this Window child, Window owner)
    {
        ArgumentNullException.ThrowIfNull(child);  // nullはここで落とす（先へ渡さない）
        ArgumentNullException.ThrowIfNull(owner);
        // Setting Owner on a window that isn't loaded yet throws, so in that case the owner is
        // left unset.
        if (owner.IsLoaded && child.Owner != owner) child.Owner = owner;
        // Set before ShowDialog so the child opens already maximized.
        if (owner.WindowState == WindowState.Maximized) child.WindowState = WindowState.Maximized;
        return child.ShowDialog();
    }
}
