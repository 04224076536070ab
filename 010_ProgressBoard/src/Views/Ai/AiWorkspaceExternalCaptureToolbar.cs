/*
 * A topmost, taskbar-less tool window with two buttons, each of which, on double-click, captures
 * the monitor under the window's centre, passes the image to the caller's callback and closes.
 * Both paths record the monitor point first, then hide the window and wait 180 ms so the board is
 * not in the shot. The camera button passes the whole capture, while the region button opens a
 * picker dialog and passes only the chosen part. The capturing flag ignores new requests while one
 * is running, and on failure or cancellation the window reappears with a status message.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ProgressBoard.Views.Ai;

/// <summary>
/// 他の画面を撮ったあとで添付へ戻れる、常に前面の小さな操作板。
/// この板自体が撮影に写り込まないように、一瞬だけ隠してから撮る。
/// </summary>
public sealed class AiWorkspaceExternalCaptureToolbar : Window
{
    private readonly Action<BitmapSource> saved;
    /// <summary>
    /// This stays true from the start of a capture until its finally block, so double-clicks during
    /// the delay or the picker are ignored.
    /// </summary>
    private bool capturing;
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>撮った画像を saved へ渡してから、操作板は閉じる。</summary>
    public AiWorkspaceExternalCaptureToolbar(Action<BitmapSource> saved)
    {
        this.saved = saved ?? throw new ArgumentNullException(nameof(saved));
        Title = "画面を撮る";
        Width = 310;
        Height = 54;
        MinWidth = 260;
        MinHeight = 54;
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new DockPanel { Margin = new Thickness(6) };
        var camera = Button("カメラ", "AIWS-SHOT-FLOAT-CAMERA");
        // A single click does nothing; the capture runs only on double-click, and its exceptions
        // are caught inside the method.
        camera.MouseDoubleClick += async (_, _) => await CaptureAsync();
        panel.Children.Add(camera);
        var region = Button("□", "AIWS-SHOT-FLOAT-REGION");
        region.ToolTip = "ダブルクリックすると、範囲を囲んで撮れます（Enter で保存・Esc で中止）。";
        region.MouseDoubleClick += async (_, _) => await CaptureRegionAsync();
        panel.Children.Add(region);
        panel.Children.Add(status);
        Content = panel;

        // 板の空いている場所を押せば、ドラッグで動かせる
        MouseLeftButtonDown += (_, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
    }

    /// <summary>
    /// Gives each button an automation id so UI automation can find it.
    /// </summary>
    private static Button Button(string text, string id)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 0) };
        AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    private AiWorkspaceScreenCapture.PointPx MyMonitorPoint()
    {
        // Converts the window centre from device-independent units to pixels: with Left 100, width
        // 310 and scale 1.5, x is (100+155)*1.5=382.5, truncated to 382. Without a presentation
        // source the identity matrix is used and the units are not scaled.
        var scale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? System.Windows.Media.Matrix.Identity;
        return new AiWorkspaceScreenCapture.PointPx((int)((Left + ActualWidth / 2) * scale.M11), (int)((Top + ActualHeight / 2) * scale.M22));
    }

    private async Task CaptureAsync()
    {
        if (capturing) return;
        capturing = true;
        try
        {
            status.Text = "撮影しています。";
            // The point is taken while the board is still shown, before Hide.
            var monitor = MyMonitorPoint();
            Hide();
            await Task.Delay(180);
            // 撮ったら添付へ渡し、操作板は閉じる（続けて撮るなら開き直す）
            saved(AiWorkspaceScreenCapture.CaptureMonitorAt(monitor).Image);
            Close();
        }
        catch
        {
            Show();
            status.Text = "画面を保存できませんでした。既存の画像は変更していません。";
        }
        finally
        {
            capturing = false;
        }
    }

    /// <summary>一瞬だけ隠してから画面を撮り、囲んだ範囲だけを渡す。</summary>
    private async Task CaptureRegionAsync()
    {
        if (capturing) return;
        capturing = true;
        try
        {
            var monitor = MyMonitorPoint();
            Hide();
            await Task.Delay(180);
            var picker = new AiWorkspaceRegionPicker(AiWorkspaceScreenCapture.CaptureMonitorAt(monitor));
            // ShowDialog blocks until the picker closes, and a null Chosen means the user
            // cancelled.
            picker.ShowDialog();
            if (picker.Chosen is { } image)
            {
                saved(image);
                Close();
            }
            else
            {
                Show();
                status.Text = "範囲撮影をやめました。何も保存していません。";
            }
        }
        catch
        {
            Show();
            status.Text = "画面を保存できませんでした。既存の画像は変更していません。";
        }
        finally
        {
            capturing = false;
        }
    }
}
