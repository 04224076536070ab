/*
 * Adds a help button to the top-right of known windows when they load, and an improvement button
 * to small fixed-size customer windows through JalvoVo.ImproveButtons. Windows are matched by
 * runtime type name, ordinal and case-sensitive, and a name can be in both sets. For names in
 * Screens, AddIfNeeded is queued at idle. AddTo then rewraps the content in a DockPanel with the
 * button row docked on top, unless Has finds a CommonHeaderBar or an earlier corner button. Both
 * additions swallow exceptions, so a failure only leaves the window without the extra button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ProgressBoard.Controls;

/// <summary>
/// 一覧にある画面を開いたとき、窓の右上に「利用方法」ボタンを足す。
/// 顧客向けの小窓には、改善ボタンも付ける。
/// </summary>
public static class ScreenHelpCorner
{
    /// <summary>窓タイプ名 → ScreenId。</summary>
    public static readonly IReadOnlyDictionary<string, string> Screens = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["TaskDailyReportInputWindow"] = "SCR-049",
        ["TaskExpenseEditorWindow"] = "SCR-051",
        ["MobileDailyReportWindow"] = "SCR-053",
        ["SchedulePrintPreviewWindow"] = "SCR-054",
        ["SchedulePrintSetupWindow"] = "SCR-047",
        ["PendingLockWindow"] = "SCR-018",
        ["PendingSupportWindow"] = "SCR-019",
        ["PersonalScheduleEntryWindow"] = "PROP-SCR-CAL-ENTRY",
        ["IxvoFenMenuWindow"] = "SCR-002",
        ["AiWorkspaceWindow"] = "SCR-028",
        ["AiWorkspaceA4DraftWindow"] = "SCR-028",
        ["PersonalOrderWindow"] = "SCR-017",
        ["ProjectIntakeWindow"] = "SCR-INTAKE-MENU",
        ["SecretaryResultsWindow"] = "SCR-S02",
        ["ProjectBoardWindow"] = "SCR-043",
        ["ProjectAiChatWindow"] = "SCR-059",
        ["ProjectTasksWorkspaceWindow"] = "SCR-060",
        ["TaskHistoryWindow"] = "SCR-061",
        ["TaskImportantFilesWindow"] = "SCR-062",
    };

    /// <summary>顧客向けの窓タイプ名。</summary>
    public static readonly IReadOnlySet<string> CustomerScreens = new HashSet<string>(StringComparer.Ordinal)
    {
        "AccountingExpenseWindow", "AdminAiWishWindow", "AdminWindow", "AiNotesReviewWindow",
        "AiTokenMonthWindow", "AiTokenWindow", "AiUserPolicyWindow", "AiWorkspaceA4DraftWindow",
        "AiWorkspaceWindow", "BrandInfoWindow", "BusinessMasterWindow", "CalendarView",
        "EmployeeDailyReportWindow", "KaishitsuReceptionWindow", "MainWindow", "MajorWorkspaceWindow",
        "MasterWindow", "MiddleWorkspaceWindow", "MobileDailyReportWindow", "MyDailyReportsWindow",
        "IxvoFenMenuWindow", "PartnerWindow", "PendingLockWindow", "PendingSupportWindow",
        "PersonalInboxWindow", "PersonalOrderWindow", "PersonalScheduleEntryWindow", "PileUpWindow",
        "ProjectAiChatWindow", "ProjectAiWorkspaceWindow", "ProjectBasicInfoWindow", "ProjectBoardWindow",
        "ProjectDocumentsWorkspaceWindow", "ProjectEditorWindow", "ProjectIntakeWindow", "ProjectManagementUsersWindow",
        "ProjectScheduleWorkspaceWindow", "ProjectScopeTimelineWindow", "ProjectTasksWorkspaceWindow", "ProjectTimelinePrintWindow",
        "SchedulePrintPreviewWindow", "SchedulePrintSetupWindow", "SecretaryResultsWindow", "SecretaryWindow",
        "SmallTaskWorkspaceWindow", "TaskDailyReportInputWindow", "TaskExpenseEditorWindow", "TaskHistoryWindow",
        "TaskImportantFilesWindow",
    };

    /// <summary>
    /// The help button's AutomationId is this prefix plus the screen id, for example
    /// CORNER-HELP-SCR-049. Has uses the prefix to spot a button that is already there.
    /// </summary>
    public const string AutomationIdPrefix = "CORNER-HELP-";

    /// <summary>
    /// 多重登録防止フラグ。二度目以降の InitializeForScreens は何もしない。
    /// </summary>
    private static bool started;

    /// <summary>
    /// 顧客向け画面のうち、大きさ固定で幅 480 未満の小窓へ改善ボタンを付ける。
    /// </summary>
    private static void AddQuestionToSmallWindow(Window w)
    {
        // Every exception is swallowed, so a failure here costs only the extra button.
        try
        {
            // If ReleaseFor is unset, the feature is off and nothing is attached.
            if (!CustomerScreens.Contains(w.GetType().Name) ||
                JalvoVo.ImproveButtons.ReleaseFor is null)
                return;
            // Only NoResize windows whose ActualWidth is under 480 at Loaded time qualify.
            if (w.ResizeMode != ResizeMode.NoResize || w.ActualWidth >= 480)
                return;
            // The title keeps only the text after the last full-width bar, trimmed: "A｜B" gives
            // "B", and a title without a bar is used whole. A blank title falls back to the type
            // name.
            var title = string.IsNullOrWhiteSpace(w.Title)
                ? w.GetType().Name
                : w.Title.Split('｜', StringSplitOptions.None)[^1].Trim();
            var identity = JalvoVo.ImproveButtons.ReleaseFor(title);
            // A null identity means no improvement button is set up for that title.
            if (!identity.HasValue)
                return;
            var concreteIdentity = identity.Value;
            // The two items of the identity are passed on along with the fixed category text and
            // the title.
            JalvoVo.ImproveButtons.AttachReleaseTo(
                w,
                "プロジェクト管理",
                title,
                concreteIdentity.Item1,
                concreteIdentity.Item2);
        }
        catch (Exception)
        {
            // 疑問符は補助であり、画面の開閉・業務処理へ波及させない。
        }
    }

    /// <summary>
    /// Registers one Loaded handler that covers every Window, including windows created later.
    /// </summary>
    public static void InitializeForScreens()
    {
        // The flag makes repeat calls return early, so the class handler is registered only once.
        if (started) return; started = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is not Window w) return;
            // The help button is added at ApplicationIdle, after layout and input work has
            // finished. The returned bool is ignored.
            if (Screens.ContainsKey(w.GetType().Name))
                // 描画と入力の処理が済んでから添える。
                w.Dispatcher.BeginInvoke(new Func<bool>(() => AddIfNeeded(w)), DispatcherPriority.ApplicationIdle);
            // The improvement button is added straight away in Loaded rather than deferred.
            if (CustomerScreens.Contains(w.GetType().Name))
                AddQuestionToSmallWindow(w);
        }));
    }

    /// <summary>一度だけ追加する。すでにあるなら触らない。</summary>
    public static bool AddIfNeeded(Window window)
        => Screens.TryGetValue(window.GetType().Name, out var id) && AddTo(window, id);

    /// <summary>
    /// 右上に足す。窓のコンテンツを DockPanel でくるみ直す。
    /// 共通ヘッダーか、このボタンがすでにあるなら足さない。
    /// </summary>
    public static bool AddTo(Window window, string screenId)
    {
        // Any exception returns false instead of reaching the Loaded handler.
        try
        {
            // Content that is not a UIElement, such as null or a plain string, cannot be wrapped
            // and returns false. The Has check makes repeat calls on the same window return false,
            // because the earlier button is found inside the wrap.
            if (window.Content is not UIElement content ||
                Has(content, x => x is CommonHeaderBar ||
                    (AutomationProperties.GetAutomationId(x) ?? "").StartsWith(AutomationIdPrefix, StringComparison.Ordinal)))
                return false;

            // Margins and padding are device-independent units.
            Button help = new Button
            {
                Content = "利用方法", Padding = new System.Windows.Thickness(10, 2, 10, 2),
                Margin = new System.Windows.Thickness(0, 4, 8, 4),
                ToolTip = "この画面の利用方法を開きます"
            };
            // The style is a dynamic resource reference, so a missing BrilevioButton resource
            // falls back to the default button look without failing.
            help.SetResourceReference(FrameworkElement.StyleProperty, "BrilevioButton");
            AutomationProperties.SetAutomationId(help, AutomationIdPrefix + screenId);
            AutomationProperties.SetName(help, "利用方法");
            // The handler captures this window and screen id for later clicks.
            help.Click += (_, _) => ScreenHelp.Open(window, screenId);

            StackPanel row = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            row.Children.Add(help);

            // The content is detached first because an element can have only one logical parent;
            // adding it to the wrap while it is still the window's content would fail.
            window.Content = null;
            DockPanel wrap = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(row, System.Windows.Controls.Dock.Top);
            wrap.Children.Add(row);
            // The original content is added last, so LastChildFill gives it all the space below
            // the button row.
            wrap.Children.Add(content);
            window.Content = wrap;
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// 論理的な子（Panel・ContentControl・Decorator）と見た目の子をたどり、条件に合う要素があるか調べる。
    /// </summary>
    private static bool Has(System.Windows.DependencyObject node, Func<System.Windows.DependencyObject, bool> match)
    {
        // The search is depth-first and checks the node itself before any child.
        if (match(node)) return true;

        // Logical children are walked first; this finds content that is not yet in the visual tree
        // before templates are applied.
        if (node is Panel panel)
        {
            foreach (UIElement child in panel.Children)
                if (Has(child, match)) return true;
        }

        if (node is ContentControl contentControl &&
            contentControl.Content is System.Windows.DependencyObject inner && Has(inner, match))
            return true;

        if (node is Decorator decorator && decorator.Child is UIElement decorated && Has(decorated, match))
            return true;

        // Visual children are also walked, so a node may be visited twice by both routes.
        // Non-visual nodes report no visual children.
        var count = node is Visual || node is System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetChildrenCount(node)
            : 0;
        for (var i = 0; i < count; i++)
            if (Has(VisualTreeHelper.GetChild(node, i), match)) return true;

        // False means nothing under this node matched.
        return false;
    }
}
