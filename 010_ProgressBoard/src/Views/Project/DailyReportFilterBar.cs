/*
 * Builds a wrapping row of three labeled combo boxes for choosing a project, a sort order and a
 * settlement state for daily reports, and turns the selections into filter values. SetProjects
 * refills the project choices. SortMode, SettledMode and SelectedProject read the current state on
 * demand, and WireChanged lets the owner rerun its query when any choice changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ProgressBoard.Views.Project;

public sealed class DailyReportFilterBar : WrapPanel
{
    /// <summary>
    /// This is always the first project choice and the starting text; SelectedProject maps it to
    /// null, meaning no project filter.
    /// </summary>
    public const string AllProjects = "すべてのプロジェクト";
    public readonly ComboBox Project;
    public readonly ComboBox Sort;
    public readonly ComboBox Settled;

    public DailyReportFilterBar(string projectAutomationId, string sortAutomationId, string settledAutomationId)
    {
        Project = new ComboBox { MinWidth = 200, MinHeight = 32, IsEditable = true, IsTextSearchEnabled = true, StaysOpenOnEdit = true };
        Sort = new ComboBox { MinWidth = 170, MinHeight = 32 };
        Settled = new ComboBox { MinWidth = 120, MinHeight = 32 };
        Margin = new Thickness(0, 6, 0, 10);
        Children.Add(Label("プロジェクト")); Children.Add(Project);
        Children.Add(Label("並べ替え")); Children.Add(Sort);
        Children.Add(Label("精算")); Children.Add(Settled);
        Project.ItemsSource = new[] { AllProjects }; Project.SelectedIndex = 0;
        Sort.ItemsSource = new[] { "プロジェクトごと", "入力順（新しい順）" }; Sort.SelectedIndex = 0;
        Settled.ItemsSource = new[] { "すべて", "精算前", "精算済み" }; Settled.SelectedIndex = 0;
        AutomationProperties.SetAutomationId(Project, projectAutomationId);
        AutomationProperties.SetAutomationId(Sort, sortAutomationId);
        AutomationProperties.SetAutomationId(Settled, settledAutomationId);
    }

    /// <summary>
    /// Keeps the typed or chosen text across refills, even a name missing from the new list. Blank
    /// names and duplicates are dropped, and the rest are sorted by current culture after
    /// AllProjects.
    /// </summary>
    public void SetProjects(IEnumerable<string> names)
    {
        var previous = string.IsNullOrWhiteSpace(Project.Text) ? AllProjects : Project.Text;
        var values = new List<string> { AllProjects };
        values.AddRange(names.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x, StringComparer.CurrentCulture));
        Project.ItemsSource = values;
        Project.Text = previous;
    }

    /// <summary>
    /// Index 1 means newest first; any other index, including no selection, sorts by project.
    /// </summary>
    public DailyReportSortMode SortMode => Sort.SelectedIndex == 1 ? DailyReportSortMode.Newest : DailyReportSortMode.ByProject;
    public DailyReportSettledFilter SettledMode => Settled.SelectedIndex switch
    {
        1 => DailyReportSettledFilter.Unsettled,
        2 => DailyReportSettledFilter.Settled,
        _ => DailyReportSettledFilter.All
    };
    public string? SelectedProject => string.IsNullOrWhiteSpace(Project.Text) || Project.Text == AllProjects
        ? null
        : Project.Text.Trim();

    public void WireChanged(Action handler)
    {
        Project.SelectionChanged += (_, _) => handler();
        // Losing focus also runs the handler, so a project name typed into the editable box gets
        // applied.
        Project.LostKeyboardFocus += (_, _) => handler();
        Sort.SelectionChanged += (_, _) => handler();
        Settled.SelectionChanged += (_, _) => handler();
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 6, 0),
        FontWeight = FontWeights.SemiBold
    };
}
