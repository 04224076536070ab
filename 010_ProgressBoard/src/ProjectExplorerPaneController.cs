/*
 * Binds an explorer column, splitter and toggle button to a pane state. The saved preference is
 * loaded when the window loads and saved after each drag, after each toggle and when the window
 * closes. Every change goes through Apply, which normalizes the state, sets the column limits,
 * width and button text, and then saves if asked. Both loading and saving first need an actor
 * context. Any failure keeps the default or current layout and records the reason through Warn.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProgressBoard;

// Explorer 設定の UI 副作用と状態遷移を WPF から分離する。保存失敗を
// 無音に握り潰すとユーザーが選んだサイズが救済なく消えるため、理由を
// 明示的に残す。
public sealed class ProjectExplorerPaneController
{
    private readonly ColumnDefinition column;
    private readonly Button toggle;
    private readonly IExplorerActorContextProvider actorContextProvider;
    private ProjectExplorerPaneState state = ProjectExplorerPaneState.Default;
    public string LastPreferenceReason { get; private set; } = "";
    private ProjectExplorerPaneController(Window owner, ColumnDefinition column, GridSplitter splitter, Button toggle, IExplorerActorContextProvider actorContextProvider)
    {
        this.column = column;
        this.toggle = toggle;
        this.actorContextProvider = actorContextProvider;
        // The handlers are wired here, so Attach is the only way to create a working controller.
        owner.Loaded += (_, _) => LoadPreference();
        owner.Closed += (_, _) => Persist();
        // A drag while collapsed is ignored, so the collapsed width never replaces the expanded
        // size. Otherwise the width is read from ActualWidth after the drag ends.
        splitter.DragCompleted += (_, _) => { if (!state.IsCollapsed) Apply(state.Resize(column.ActualWidth), true); };
        toggle.Click += (_, _) => Apply(state.IsCollapsed ? state.Expand() : state.Collapse(), true);
    }

    public static ProjectExplorerPaneController Attach(Window owner, ColumnDefinition column, GridSplitter splitter, Button toggle, IExplorerActorContextProvider actorContextProvider)
        => new(owner, column, splitter, toggle, actorContextProvider);

    private void LoadPreference()
    {
        if (!actorContextProvider.TryGetActorContext(out ExplorerActorContext actorContext, out string actorReason))
        {
            Warn(actorReason);
            // The fallback default is applied with persist false so that it does not overwrite a
            // stored preference that only failed to load.
            Apply(ProjectExplorerPaneState.Default, false);
            return;
        }
        if (ProjectExplorerPanePreferenceStore.TryLoad(actorContext, out ProjectExplorerPaneState loaded, out string reason))
        { LastPreferenceReason = ""; toggle.ToolTip = null; Apply(loaded, false); }
        else { Warn(reason); Apply(ProjectExplorerPaneState.Default, false); }
    }

    private void Apply(ProjectExplorerPaneState next, bool persist)
    {
        state = next.Normalized();
        column.MinWidth = ProjectExplorerPaneState.EffectiveMinimumWidth(state);
        // Collapsed caps the width at 48 and expanded at 480. The minimum comes from the state
        // itself.
        column.MaxWidth = state.IsCollapsed ? 48 : 480;
        column.Width = new GridLength(state.Width);
        toggle.Content = state.IsCollapsed ? "› 一覧を開く" : "‹ 一覧を折りたたむ";
        if (persist) Persist();
    }

    private void Persist()
    {
        if (!actorContextProvider.TryGetActorContext(out ExplorerActorContext actorContext, out string actorReason))
        { Warn(actorReason); return; }
        // A failed save only warns, and the in-memory state stays as applied.
        if (!ProjectExplorerPanePreferenceStore.TrySave(actorContext, state, out string reason)) Warn(reason);
    }

    private void Warn(string reasonCode)
    {
        // A blank reason becomes a generic code, so LastPreferenceReason is never empty after a
        // warning.
        LastPreferenceReason = string.IsNullOrWhiteSpace(reasonCode) ? "EXPLORER_PREFERENCE_UNAVAILABLE" : reasonCode;
        toggle.ToolTip = "ログイン情報を確認できるまで、一覧の表示設定は保存しません。";
        System.Diagnostics.Trace.TraceWarning("Explorer preference skipped: " + LastPreferenceReason);
    }
}
