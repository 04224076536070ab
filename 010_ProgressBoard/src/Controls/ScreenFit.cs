/*
 * Keeps windows inside a work area. Clamp first lowers the minimum size, then shrinks the size to
 * fit the area. It then moves the window left or up so its far edge fits, and finally right or
 * down so its near edge is not outside the area. EnableForAllWindows applies this on every
 * window's Loaded event against SystemParameters.WorkArea, the primary display's work area.
 */
using System;
using System.Windows;

namespace ProgressBoard.Controls;

/// <summary>
/// 窓を作業領域の中に収める。
/// 大きさ・位置だけを直し、最大化している窓には触らない。
/// </summary>
public static class ScreenFit
{
    /// <summary>
    /// 窓を作業領域の中に押し込む。最大化しているときは触らない。
    /// </summary>
    public static void Clamp(Window window, Rect workArea)
    {
        // An empty or negative work area gives no usable bounds, so the window is left alone.
        if (window.WindowState == WindowState.Maximized || workArea.Width <= 0 || workArea.Height <= 0) return;

        // The minimums are lowered first; otherwise WPF coerces a Width below MinWidth back up,
        // and the shrink below would not take effect.
        if (window.MinWidth > workArea.Width) window.MinWidth = workArea.Width;
        if (window.MinHeight > workArea.Height) window.MinHeight = workArea.Height;

        // A NaN Width means the window sizes itself, so its rendered size is used instead.
        var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        var height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        if (width > workArea.Width) window.Width = workArea.Width;
        if (height > workArea.Height) window.Height = workArea.Height;

        // For example, with a work area from 0 to 1920, Left 1500 and width 800, the right edge is
        // at 2300. Left becomes max(0, 1920 - 800) = 1120. A NaN Left or Top is skipped.
        if (!double.IsNaN(window.Left) && window.Left + Math.Min(width, workArea.Width) > workArea.Right)
            window.Left = Math.Max(workArea.Left, workArea.Right - Math.Min(width, workArea.Width));
        if (!double.IsNaN(window.Top) && window.Top + Math.Min(height, workArea.Height) > workArea.Bottom)
            window.Top = Math.Max(workArea.Top, workArea.Bottom - Math.Min(height, workArea.Height));
        // This runs after the right and bottom corrections, so when both edges conflict, the left
        // and top edges stay visible.
        if (!double.IsNaN(window.Left) && window.Left < workArea.Left) window.Left = workArea.Left;
        if (!double.IsNaN(window.Top) && window.Top < workArea.Top) window.Top = workArea.Top;
    }

    /// <summary>
    /// 全 Window に効かせる。各窓の Loaded で作業領域に収める。
    /// </summary>
    public static void EnableForAllWindows()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            if (s is Window window) Clamp(window, SystemParameters.WorkArea);
        }));
    }
}
