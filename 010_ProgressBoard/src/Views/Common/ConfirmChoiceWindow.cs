/*
 * Shows a modal two-button confirmation. An accented OK button sits on the left, and a plainer
 * back button sits on the right; the back button answers Escape and gets the initial focus. Ask
 * returns true only when OK is clicked, so back, Escape or closing the window all give false. A
 * static hook lets tests answer without building a window.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProgressBoard.Controls;

namespace ProgressBoard.Views.Common;

/// <summary>
/// 確認画面。OK と「戻る」の2択で答える。戻る方が右・Escの閉じ先で、最初のフォーカスを持つ。
/// OKは左・視覚上のアクセント、Cancel(戻る)は右・目立たない扱いにする。
/// </summary>
public sealed class ConfirmChoiceWindow : Window
{
    public const string BackLabel = "戻る";

    /// <summary>
    /// When this is set, Ask returns its result from title, message and okLabel, and no window is
    /// created.
    /// </summary>
    public static Func<string, string, string, bool>? AnswerForTest { get; set; }

    public Button OkButton { get; }
    public Button BackButton { get; }

    public ConfirmChoiceWindow(string title, string message, string okLabel, string okAutomationId)
    {
        Title = title;
        MinWidth = 400;
        MaxWidth = 720;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        // Neither button is marked as default, so OK is not bound to the Enter key.
        var ok = new Button { Content = okLabel, MinWidth = 104, Padding = new Thickness(12, 4, 12, 4), IsDefault = false };
        var back = new Button { Content = BackLabel, MinWidth = 88, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsCancel = true, IsDefault = false };
        OkButton = ok;
        BackButton = back;
        AutomationProperties.SetAutomationId(OkButton, okAutomationId);
        // The back button's ID is derived by appending -BACK to the OK ID; for example, S-DEL
        // gives S-DEL-BACK.
        AutomationProperties.SetAutomationId(BackButton, okAutomationId + "-BACK");
        // Each style is applied only if the resource is found; otherwise the button keeps its
        // default look.
        if (TryFindResource("NwsButtonPrimary") is Style primary) ok.Style = primary;
        if (TryFindResource("NwsButton") is Style secondary) back.Style = secondary;
        ok.Click += (_, _) => { DialogResult = true; Close(); };
        back.Click += (_, _) => { DialogResult = false; Close(); };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
            Children = { ok, back }
        };
        DockPanel.SetDock(buttons, Dock.Bottom);
        // The buttons are docked to the bottom and added first, so the message TextBlock, added
        // last, fills the remaining space.
        var body = new DockPanel
        {
            Margin = new Thickness(20),
            LastChildFill = true,
            Children =
            {
                buttons,
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 15, MaxWidth = 560 }
            }
        };
        Content = BrandBand.WithSmall(body, title);
        // フォーカスは最初から戻る(右)に置く。
        Loaded += (_, _) => BackButton.Focus();
    }

    /// <summary>ownerが表示中なら所有者付きで中央表示し、「選択の結果」を返す。</summary>
    public static bool Ask(Window? owner, string title, string message, string okLabel, string okAutomationId)
    {
        if (AnswerForTest is { } forTest) return forTest(title, message, okLabel);
        var window = new ConfirmChoiceWindow(title, message, okLabel, okAutomationId);
        // A null or hidden owner is not assigned, so the dialog is then shown without an owner.
        if (owner is not null && owner.IsVisible) window.Owner = owner;
        return window.ShowDialog() == true;
    }
}
