/*
 * Lets the user pick a print range and paper size, then opens the print preview as a modal child
 * window carrying those choices. Both preview buttons run the same handler, and they are enabled
 * only when the view model has a non-empty target id.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProgressBoard.Views.Common;

namespace ProgressBoard.Views.Project;

public sealed class SchedulePrintSetupWindow : Window
{
    private readonly PrintSetupViewModel _viewModel;
    /// <summary>
    /// Each selector starts on its first entry, which matches the preview view model's own defaults
    /// for range and paper.
    /// </summary>
    private readonly ComboBox _range = Select("F-SCR-047-0", "表示中の期間", "今週", "今月", "全期間");
    private readonly ComboBox _paper = Select("F-SCR-047-1", "A4 横", "A4 縦", "A3 横");
    private readonly TextBlock _message = new() { Margin = new Thickness(0, 10, 0, 0) };
    public SchedulePrintSetupWindow() : this(new PrintSetupViewModel()) { }
    public SchedulePrintSetupWindow(PrintSetupViewModel viewModel)
    {
        // A null view model throws here, before any UI is built or HasStableTarget is read.
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        Title = "印刷設定"; Width = 900; Height = 500; MinWidth = 760; MinHeight = 360;
        Content = AiAssistPanel.Wrap(Build(), "SCR-047");
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "印刷設定", () => MainWindow.CurrentPerson);
    }
    private UIElement Build()
    {
        var root = new DockPanel { Margin = new Thickness(20) };
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // The footer is docked to the bottom and added before the content panel, so the content
        // fills what is left above it.
        footer.Children.Add(Action("プレビュー", "CTRL-SCR-047-003", OpenPreview, _viewModel.HasStableTarget));
        footer.Children.Add(Action("印刷プレビューを開く", "CTRL-SCR-047-004", OpenPreview, _viewModel.HasStableTarget));
        footer.Children.Add(Action("閉じる", "CTRL-SCR-047-005", Close));
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = "印刷設定", FontSize = 16, FontWeight = FontWeights.SemiBold });
        content.Children.Add(new TextBlock { Text = "印刷範囲と用紙を選び、内容をプレビューしてから出力します。", Margin = new Thickness(0, 4, 0, 14) });
        Add(content, "範囲", _range);
        Add(content, "用紙", _paper);
        content.Children.Add(_message);
        root.Children.Add(content);
        return root;
    }
    private void OpenPreview()
    {
        // Repeats the check behind the disabled buttons and writes a notice under the selectors
        // instead of opening a preview.
        if (!_viewModel.HasStableTarget)
        {
            _message.Text = "印刷対象を確認できないためプレビューできません。";
            return;
        }
        // The selected items are the plain strings given to Select, so ToString yields the label.
        // If nothing is selected, that field becomes an empty string in the preview heading.
        var preview = new SchedulePrintPreviewWindow(new PrintPreviewViewModel
        {
            TargetEntityId = _viewModel.TargetEntityId,
            Title = "工程表 印刷プレビュー",
            PreviewText = _viewModel.PreviewText,
            Range = _range.SelectedItem?.ToString() ?? "",
            Paper = _paper.SelectedItem?.ToString() ?? ""
        }) { Owner = this };
        // ShowDialog blocks until the preview closes, and Owner ties the modal preview to this
        // window.
        preview.ShowDialog();
    }
    private static void Add(Panel p, string label, Control c)
    { p.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 3), FontWeight = FontWeights.SemiBold }); p.Children.Add(c); }
    /// <summary>
    /// The params values become the items source. SelectedIndex 0 relies on at least one value, and
    /// each call here passes three or four.
    /// </summary>
    private static ComboBox Select(string id, params string[] values)
    { var c = new ComboBox { ItemsSource = values, SelectedIndex = 0, MinHeight = 34 }; AutomationProperties.SetAutomationId(c, id); return c; }
    /// <summary>
    /// The enabled flag defaults to true, so only the two preview buttons depend on the target
    /// check.
    /// </summary>
    private static Button Action(string text, string id, Action action, bool enabled = true)
    { var b = new Button { Content = text, MinWidth = 110, Margin = new Thickness(0, 10, 8, 0), Padding = new Thickness(12, 7, 12, 7), IsEnabled = enabled }; AutomationProperties.SetAutomationId(b, id); b.Click += (_, _) => action(); return b; }
}
