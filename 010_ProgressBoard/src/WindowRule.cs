/*
 * Puts one presentation rule on every window when it loads. A class-level Loaded handler calls
 * Apply once per window: Esc closes the window, editor windows ask before discarding unsaved
 * input, and large owned windows get a clickable path bar of their owner chain. Large windows are
 * recorded in the shared `opened` list once their content has rendered. Normalize then defers a
 * pass that shows the last recorded window and hides the others, except windows shown with
 * ShowDialog. CloseUpTo closes a chain one window per dispatcher turn, and stops if a close is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AltaRo.Wpf;

namespace ProgressBoard;

/// <summary>
/// 画面の出し方の決まり / Window presentation rule for this app's shell.
/// It is applied to every window when it has loaded, unless switched off.
/// </summary>
public static class WindowRule
{
    /// <summary>この決まりを使うか / Whether the rule is applied.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Holds the recorded large windows in the order they rendered; the last entry is Top and is
    /// the only one kept visible.
    /// </summary>
    private static readonly List<Window> opened = new();
    /// <summary>
    /// The per-window flag lets Apply run only once per window, so a window that raises Loaded
    /// again does not get duplicate handlers.
    /// </summary>
    private static readonly DependencyProperty AppliedProperty =
        DependencyProperty.RegisterAttached(
            "WindowRuleApplied", typeof(bool), typeof(WindowRule), new PropertyMetadata(false));

    /// <summary>ShowDialogが立てる印を直接読む / Direct read of the dialog flag ShowDialog sets.</summary>
    private static readonly System.Reflection.FieldInfo? ShowingAsDialogField = typeof(Window)
        .GetField("_showingAsDialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    /// <summary>一番上に出ている画面 / The window on top of the route.</summary>
    public static Window? Top => opened.LastOrDefault();

    /// <summary>
    /// Calling this again does nothing. Windows that load before the first call are not covered.
    /// </summary>
    public static void Initialize()
    {
        if (initialized) return;
        initialized = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => { if (sender is Window w) Apply(w); }));
    }

    /// <summary>
    /// 大きな画面だけにパスバーを付ける。小さい入力窓はそのままにする。
    /// 入力窓かどうかは、SizeToContentと寸法で決める
    /// / What counts as "large" decides whether we add the path bar.
    /// </summary>
    public static bool IsLarge(Window window)
    {
        // 中身に合わせて大きさが決まる窓は入力窓として扱う
        // A window sized to its content is treated as a dialog.
        if (window.SizeToContent != SizeToContent.Manual) return false;
        // A NaN Width or Height means no size was set, so the rendered size is used. For example,
        // 800×500 counts as large, while 640×480 or 800×400 does not.
        var authoredWidth = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        var authoredHeight = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        return window.WindowState == WindowState.Maximized ||
               (authoredWidth >= 700 && authoredHeight >= 450);
    }

    private static void Apply(Window window)
    {
        // When the rule is switched off, nothing is attached to the window, and the flag stays
        // unset.
        if (!Enabled || (bool)window.GetValue(AppliedProperty)) return;
        window.SetValue(AppliedProperty, true);

        // どの画面でも、Escでその窓を閉じられる（操作の足場）。
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            // Esc is marked handled on every window, including MainWindow, which ignores it
            // instead of closing.
            e.Handled = true;
            if (window is MainWindow) return;
            window.Close();
        };

        // 工程編集の未保存ガード
        if (window is ProjectEditorWindow or PersonalScheduleEntryWindow)
        {
            window.Closing += (_, e) =>
            {
                // The prompt only appears for windows that report unsaved changes. No is the
                // default button, and any answer other than Yes cancels the close.
                if (window is not Application.Kaishitsu.KaishitsuWindowChrome.IDirtyScreen d || !d.HasUnsavedChanges) return;
                if (System.Windows.MessageBox.Show(window, "入力した内容を消して閉じますか？", "入力内容の確認",
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
                        System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes) e.Cancel = true;
            };
        }

        // 改善の窓には、パスバーも重ね方の決まりも付けない
        // The improvement window gets neither the path bar nor the stacking rule.
        if (window is JalvoVo.ImproveWindow) return;

        var owner = window.Owner;
        // Small windows return here. They are never recorded in `opened` and are never hidden by
        // Normalize.
        if (!IsLarge(window))
        {
            // 入力窓はタスクバーに出さない（開いた画面だけを載せる）
            if (owner is not null) window.ShowInTaskbar = false;
            return;
        }
        // Only owned large windows get the path bar. A large window without an owner is still
        // recorded but has no bar.
        if (owner is not null)
        {
            AddPathBar(window);
            if (owner.WindowState == WindowState.Maximized) window.WindowState = WindowState.Maximized;
        }

        // 最前面の画面だけを見せる（開いている間、一度だけ記録する）
        // Only the window on top stays shown.
        window.ContentRendered += AddRoute;
        // Visibility changes only trigger a pass for recorded windows; other windows are ignored
        // here.
        window.IsVisibleChanged += (_, _) => { if (opened.Contains(window)) Normalize(); };
        window.Closed += (_, _) =>
        {
            // Removing AddRoute here covers a window that closes before its content ever rendered.
            window.ContentRendered -= AddRoute;
            opened.Remove(window);
            Normalize();
        };
    }

    /// <summary>
    /// The handler unsubscribes itself, so each window is recorded at most once. A window that is
    /// hidden when it renders is not recorded.
    /// </summary>
    private static void AddRoute(object? sender, EventArgs e)
    {
        ((Window)sender!).ContentRendered -= AddRoute;
        // 表示されているものだけ記録する（隠したオーナーは道の上にある画面から外す）
        // Record only what is shown; hidden owners leave the route.
        if (((Window)sender!).IsVisible && !opened.Contains((Window)sender!)) opened.Add((Window)sender!);
        Normalize();
    }

    private static void Normalize()
    {
        // Repeated calls before the queued pass runs are merged into one Background-priority pass.
        if (normalizePending) return;
        normalizePending = true;
        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            normalizePending = false;
            if (Top is not { } top) return;
            // 一番上に出た画面以外はすべて隠す（ShowDialogで出した窓はそのまま）
            // Hide every other window, except those shown as dialogs.
            foreach (var w in opened.ToList())
            {
                try
                {
                    // A failing Show or Hide on one window is swallowed, so the rest of the list
                    // is still processed.
                    if (w == top) { if (!w.IsVisible) { w.Show(); w.Activate(); } }
                    else if (w.IsVisible && !IsShownAsDialog(w)) w.Hide();
                }
                catch (InvalidOperationException) { }
            }
        }));
    }

    // 大きな画面には、いまのパスの上にいることを示す細い帯を付ける
    // いま＝アクセントの枠と太い文字／押せる手前＝色つきの枠／閉じる＝その横の小さい×
    // / Adds a thin bar showing where you are; here = accented, others are ways back, close = small ×.
    private static void AddPathBar(Window window)
    {
        var original = window.Content as UIElement;
        // A window whose Content is not a UIElement gets no bar.
        if (original is null) return;

        var bar = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var steps = new Border
        {
            Padding = new Thickness(8, 3, 8, 3), BorderThickness = new Thickness(0, 0, 0, 1),
            Child = bar,
        };
        steps.SetResourceReference(Border.BackgroundProperty, "CardBg");
        steps.SetResourceReference(Border.BorderBrushProperty, "Line");
        System.Windows.Automation.AutomationProperties.SetAutomationId(steps, "WINDOW-PATH");
        bar.Children.Add(new TextBlock { Text = "開いている画面：", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0), FontSize = 12 });

        // The path runs outermost first, so the current window is the last step and the one marked
        // "here".
        var path = PathOf(window);
        for (var i = 0; i < path.Count; i++)
        {
            var step = path[i];
            var here = step == window;
            if (i > 0) bar.Children.Add(new TextBlock { Text = "›", VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0) });

            var stepPanel = new Border
            {
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(2, 0, 2, 0), Margin = new Thickness(0, 1, 0, 1),
            };
            stepPanel.SetResourceReference(Border.BorderBrushProperty, here ? "Brand" : "Line");
            var stepBody = new StackPanel { Orientation = Orientation.Horizontal };
            stepPanel.Child = stepBody;

            if (here)
            {
                var nowText = new TextBlock { Text = NameOf(step) + "（いま）", FontWeight = FontWeights.Bold,
                    FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };
                nowText.SetResourceReference(TextBlock.ForegroundProperty, "Brand");
                stepBody.Children.Add(nowText);
                // タイトルは画面ごとに動く（予定帳なら「週 5月25日～31日」）。変わったらここも直す
                var captured = step;
                var titleDescriptor = DependencyPropertyDescriptor.FromProperty(Window.TitleProperty, typeof(Window));
                EventHandler onTitle = (_, _) => nowText.Text = NameOf(captured) + "（いま）";
                titleDescriptor?.AddValueChanged(captured, onTitle);
                captured.Closed += (_, _) => titleDescriptor?.RemoveValueChanged(captured, onTitle);
            }
            else
            {
                var jump = SmallButton(NameOf(step), "WINDOW-PATH-STEP", "押すと、この画面まで戻ります（上に重なった画面は閉じます）");
                // Clicking an earlier step closes every window above it in this window's chain,
                // back to that step.
                jump.Click += (_, _) => CloseUpTo(window, step);
                stepBody.Children.Add(jump);
            }

            if (step is not MainWindow && step.Owner is not null)
            {
                var close = SmallButton("×", here ? "WINDOW-PATH-CLOSE" : "WINDOW-PATH-STEP-CLOSE",
                    here ? "この画面を閉じて、ひとつ前の画面へ戻ります" : "この画面と、その上に重なった画面を閉じます");
                // For path Main › A › B shown in B, the × on A calls CloseUpTo(B, Main), which
                // closes B first and then A.
                close.Click += (_, _) => CloseUpTo(window, step.Owner);
                stepBody.Children.Add(close);
            }
            bar.Children.Add(stepPanel);
        }

        // Content is cleared first because the original element cannot be added to the wrapper
        // while it is still the window's content.
        window.Content = null;
        var wrapper = new DockPanel();
        DockPanel.SetDock(steps, Dock.Top);
        wrapper.Children.Add(steps);
        wrapper.Children.Add(original);
        window.Content = wrapper;
    }

    /// <summary>帯に並べる小さいボタン（文字が大きくならないよう抑える）/ Small bar button that caps its own size.</summary>
    private static Button SmallButton(string text, string id, string tip)
    {
        var button = new Button
        {
            Content = text, Padding = new Thickness(6, 0, 6, 0), MinHeight = 0, MinWidth = 0,
            FontSize = 12, ToolTip = tip, VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(0),
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "NwsButton");
        System.Windows.Automation.AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    /// <summary>top（一番上の画面）から順に閉じて、targetまで戻る — 非同期なので順に / Close down the chain one at a time until target is shown.</summary>
    public static void CloseUpTo(Window top, Window target)
    {
        var toClose = new List<Window>();
        // The list runs from top down to, but not including, target. If target is not in the owner
        // chain, the walk goes all the way to the outermost window.
        for (var w = top; w != null && w != target; w = w.Owner) toClose.Add(w);

        void closeNext(int index)
        {
            if (index >= toClose.Count) return;
            var w = toClose[index];
            var closed = false;
            EventHandler? onClosed = null;
            onClosed = (_, _) =>
            {
                closed = true;
                w.Closed -= onClosed;
                // The next close is queued only after this window has actually closed, so the
                // windows close strictly from top down.
                target.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => closeNext(index + 1)));
            };
            w.Closed += onClosed;
            // If the close is cancelled (for example, No at the unsaved prompt), Closed never
            // fires: the handler is removed and the remaining windows stay open.
            try { w.Close(); }
            catch (InvalidOperationException) { }
            finally { if (!closed) w.Closed -= onClosed; }
        }
        closeNext(0);
    }

    /// <summary>自分からオーナーをたどった道（一番下の画面から順）/ The owner chain up to a window, outermost first.</summary>
    public static IReadOnlyList<Window> PathOf(Window window)
    {
        var owners = new List<Window>();
        // The Contains check stops the walk if an owner chain loops back on itself.
        for (var w = window; w is not null && !owners.Contains(w); w = w.Owner) owners.Add(w);
        owners.Reverse();
        return owners;
    }

    private static string NameOf(Window window)
    {
        if (window is MainWindow) return "メイン";
        var title = (window.Title ?? "").Trim();
        if (title.Length == 0) return "画面";
        // タイトルが「A｜B」のときは「B A」と並べ替える
        var parts = title.Split('｜', 2, StringSplitOptions.TrimEntries);
        var label = parts.Length == 2 ? parts[1] + " " + parts[0] : title;
        return label.Length <= 24 ? label : label[..23] + "…";
    }

    private static bool initialized;
    private static bool normalizePending;

    /// <summary>ShowDialogで出した窓か（その窓は隠さない）/ Whether the window was shown as a dialog (such windows are not hidden).</summary>
    internal static bool IsShownAsDialog(Window w) =>
        ShowingAsDialogField?.GetValue(w) is bool b && b;
}
