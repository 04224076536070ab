/*
 * Builds the main window's project list and the filter boxes that drive it. ApplyView reads the
 * period, sort and filter boxes and lets the service filter and order the rows. It then rebuilds
 * ProjectsPanel, with the current person's projects first and the rest dimmed under a header. The
 * selected-project panel is moved to sit right under its card, or back to where it first lived
 * when that card is not listed. The Populate methods refill the filter boxes from board data and
 * keep the earlier choice. CompactRow builds one clickable two-line row per project.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ProgressBoard.Controls;

namespace ProgressBoard;

public partial class MainWindow : Window, ICommonHeaderNavigator
{
    #region ProjectInkboard ApplyView filter order

    private void ApplyView()
    {
        // Returns early while any of these controls is still null, so nothing is built before they
        // exist.
        if (ProjectsPanel == null || SearchBox == null || SortBox == null)
            return;

        int? year = SelectedNumber(ProjectYearBox);
        int? month = SelectedNumber(ProjectMonthBox);
        // A null year or month puts no limit on that part of the period. The query is lazy and
        // runs again when the period count is taken at the end.
        var periodRows = allRows.Where(row => ProjectNumbering.IsInPeriod(row.Project, year, month));

        // Falls back to Smart when nothing is selected or the item's tag is not a ProjectSort
        // name.
        ProjectSort sort = SortBox.SelectedItem is ComboBoxItem item
            && Enum.TryParse(item.Tag?.ToString(), out ProjectSort parsedSort)
                ? parsedSort
                : ProjectSort.Smart;
        if (ShowCompletedBox is not null)
        {
            // Both counts use allRows, not the period rows, so the label ignores the year and
            // month boxes. If IsCompleted is true for 5 rows and 2 of them have 強制完了 in Status,
            // the label shows 5 and the tooltip shows 3 and 2.
            int forcedCompletedCount = allRows.Count(r => (r.Project.Status ?? "").Contains("強制完了", StringComparison.Ordinal));
            int completedCount = allRows.Count(r => ProgressDataService.IsCompleted(r.Project)) - forcedCompletedCount;
            ShowCompletedBox.Content = $"完了も表示（{completedCount + forcedCompletedCount}）";
            ShowCompletedBox.ToolTip = $"完了 {completedCount} 件・強制完了 {forcedCompletedCount} 件";
        }
        // The last argument is the union of both folder-activity id sets, with each id counted
        // once.
        var rows = service.FilterAndSort(
            periodRows,
            SearchBox.Text,
            sort,
            ShowCompletedBox?.IsChecked == true,
            personalOrder,
            CurrentPerson,
            BuildListFilter(),
            null,
            new HashSet<Guid>(unconfirmedFolderActivity.Union(pendingFolderActivity)));

        // Clearing also detaches SelectedProjectPanel if it sat among the cards.
        // PlaceSelectedProjectPanel puts it back after the new cards exist.
        ProjectsPanel.Children.Clear();

        // 自分のプロジェクト（メンバーに名前があるもの）を上に、それ以外を下に
        var mine = new List<ProjectRow>();
        var others = new List<ProjectRow>();
        // Splits the rows into two groups and keeps the service's order within each group.
        foreach (var row in rows)
            (IsMyProject(row.Project) ? mine : others).Add(row);
        FrameworkElement? selectedCard = null;
        foreach (var row in mine)
        {
            var card = ProjectCard(row);
            if (row.Project == selectedProject)
                selectedCard = card;
            ProjectsPanel.Children.Add(card);
        }
        // The header is added only when at least one row falls outside the current person's
        // projects.
        if (others.Count > 0)
        {
            ProjectsPanel.Children.Add(new TextBlock
            {
                Text = $"自分がメンバーでないプロジェクト（{others.Count}）",
                FontWeight = FontWeights.Bold, FontSize = 13,
                Foreground = R("InkSub"),
                Margin = new Thickness(8, 18, 0, 6),
            });
            foreach (var row in others)
            {
                var card = ProjectCard(row);
                card.Opacity = 0.72;   // 見えているが、薄い（操作はできる）
                if (row.Project == selectedProject)
                    selectedCard = card;
                ProjectsPanel.Children.Add(card);
            }
        }

        // Must run after every card is added, because it looks up the selected card's index in
        // ProjectsPanel.
        PlaceSelectedProjectPanel(selectedCard);
        // The panel is shown, with the project's current figures, while its card is in the list.
        if (selectedCard is not null) ShowSelectedProject(selectedProject!);

        // Tells an empty board apart from a board where the filters match nothing.
        NoResultsText.Text = (boardData.Projects?.Count ?? 0) == 0
            ? "まだプロジェクトがありません。［＋ 新規プロジェクト登録］ボタンで、最初の 1 件を登録します。"
            : "該当するプロジェクトはありません。";
        NoResultsText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (PeriodCountText is not null)
        {
            // The first count is always for the current calendar year, whatever is chosen in the
            // year box. The second count is for the chosen period.
            int year0 = DateTime.Now.Year;
            // No year gives 全期間. A year without a month gives that year. A year and a month give
            // both.
            string label = !year.HasValue ? "全期間" : !month.HasValue ? $"{year}年" : $"{year}年{month}月";
            PeriodCountText.Text =
                $"今年 {ProjectNumbering.Count(boardData.Projects, year0, null)}件　／　{label} {periodRows.Count()}件";
        }
    }
    #endregion

    #region ProjectInkboard SelectedProjectPanel helpers

    /// <summary>
    /// Hides the panel first. It then takes it out of its current parent and inserts it just after
    /// the selected card. With no listed card, it goes back to its first parent at its first index.
    /// </summary>
    private void PlaceSelectedProjectPanel(FrameworkElement? selectedCard)
    {
        SelectedProjectPanel.Visibility = Visibility.Collapsed;
        // Records the first parent and position only once, while the panel is still where the
        // window's layout put it. Later moves do not change this record.
        if (selectedPanelHome is null &&
            SelectedProjectPanel.Parent is Panel originalHome)
        {
            selectedPanelHome = originalHome;
            selectedPanelHomeIndex = originalHome.Children.IndexOf(SelectedProjectPanel);
        }

        if (SelectedProjectPanel.Parent is Panel currentParent)
            currentParent.Children.Remove(SelectedProjectPanel);

        if (selectedCard is not null)
        {
            int cardIndex = ProjectsPanel.Children.IndexOf(selectedCard);
            if (cardIndex >= 0)
            {
                // A card at index 3 puts the panel at index 4, directly under that card.
                ProjectsPanel.Children.Insert(cardIndex + 1, SelectedProjectPanel);
                return;
            }
        }

        if (selectedPanelHome is not null)
        {
            // Clamps the index because the home panel may now have fewer children. For example, a
            // saved index of 5 with 3 children inserts at 3, the end.
            selectedPanelHome.Children.Insert(
                Math.Clamp(selectedPanelHomeIndex, 0, selectedPanelHome.Children.Count),
                SelectedProjectPanel);
        }
    }
    #endregion

    /// <summary>
    /// Blank "all" choices come back from SelectedTag as null, which means no limit. A due tag that
    /// does not parse means Any.
    /// </summary>
    private ProjectListFilter BuildListFilter()
    {
        var dueWindow = Enum.TryParse(SelectedTag(DueFilterBox), out ProjectDueWindow parsedWindow)
            ? parsedWindow
            : ProjectDueWindow.Any;
        return new ProjectListFilter(
            SelectedTag(CustomerFilterBox),
            SelectedTag(ImportanceFilterBox),
            SelectedTag(AttributeFilterBox),
            dueWindow,
            SelectedTag(CompletionFilterBox));
    }

    private void OpenInbox_Click(object sender, RoutedEventArgs e)
    {
        // Read marks are loaded from the folder that holds dataPath. "." is used when that path
        // has no directory part.
        string root = Path.GetDirectoryName(dataPath) ?? ".";
        // Nothing opens when App.RefuseLegacyScreen returns true.
        if (App.RefuseLegacyScreen(this)) return;
        var window = new PersonalInboxWindow(boardData, ReadMarks.Load(root, CurrentPerson), CurrentPerson,
                                             OpenInboxTask, OpenInboxHierarchy, steps)
        { Owner = this };
        window.ShowDialog();
        // Runs only after the modal dialog closes, so the inbox view picks up what changed there.
        ShowInbox();
    }

    private void SearchFilters_Click(object sender, RoutedEventArgs e)
    {
        ApplyView();
    }

    /// <summary>
    /// Rebuilds the customer and attribute lists and keeps the previous choice. The change handlers
    /// are detached so the refill does not fire ListFilter_Changed. The finally block reattaches
    /// them even if the refill throws.
    /// </summary>
    private void PopulateListFilters()
    {
        if (CustomerFilterBox is null || AttributeFilterBox is null) return;
        string? customer = SelectedTag(CustomerFilterBox);
        string? attribute = SelectedTag(AttributeFilterBox);
        CustomerFilterBox.SelectionChanged -= ListFilter_Changed;
        AttributeFilterBox.SelectionChanged -= ListFilter_Changed;
        try
        {
            CustomerFilterBox.Items.Clear();
            CustomerFilterBox.Items.Add(new ComboBoxItem { Content = "すべての取引先", Tag = "" });
            // Customer names are trimmed and blanks dropped. Duplicates differing only in case
            // collapse to the first spelling. The result is sorted with the current culture.
            foreach (string c in boardData.Projects
                .Select(project => project.Customer?.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCulture))
                CustomerFilterBox.Items.Add(new ComboBoxItem { Content = c, Tag = c });
            AttributeFilterBox.Items.Clear();
            AttributeFilterBox.Items.Add(new ComboBoxItem { Content = "すべての属性", Tag = "" });
            foreach (ProjectKindItem item in ProjectKind.Current.InUseItems)
                AttributeFilterBox.Items.Add(new ComboBoxItem { Content = item.Name, Tag = item.Name });
            // Restores the earlier tag. If it no longer exists, the "all" item at index 0 is
            // chosen.
            SelectFilterItem(CustomerFilterBox, customer);
            SelectFilterItem(AttributeFilterBox, attribute);
            // The fixed boxes are only given their first item when nothing is selected, so a
            // user's choice survives.
            if (ImportanceFilterBox is not null && ImportanceFilterBox.SelectedIndex < 0)
                ImportanceFilterBox.SelectedIndex = 0;
            if (DueFilterBox is not null && DueFilterBox.SelectedIndex < 0)
                DueFilterBox.SelectedIndex = 0;
            if (CompletionFilterBox is not null && CompletionFilterBox.SelectedIndex < 0)
                CompletionFilterBox.SelectedIndex = 0;
        }
        finally
        {
            CustomerFilterBox.SelectionChanged += ListFilter_Changed;
            AttributeFilterBox.SelectionChanged += ListFilter_Changed;
        }
    }

    /// <summary>
    /// The "all" items carry an empty tag, so this returns null for them and for no selection.
    /// </summary>
    private static string? SelectedTag(ComboBox? box) =>
        (box?.SelectedItem as ComboBoxItem)?.Tag?.ToString() is { } value && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// A null tag matches the empty-tagged "all" item, and the match ignores case. Items must be
    /// non-empty and all of type ComboBoxItem, or the Cast or Items[0] throws.
    /// </summary>
    private static void SelectFilterItem(ComboBox box, string? tag) =>
        box.SelectedItem = box.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), tag ?? "", StringComparison.OrdinalIgnoreCase))
            ?? box.Items[0];

    private void PopulatePeriodFilters()
    {
        if (ProjectYearBox is null || ProjectMonthBox is null) return;
        string? selected = (ProjectYearBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // Years come from CreatedAt, parsed and converted to local time. Unparsable dates are
        // dropped. The current year is always added, so the list is never empty. The list is
        // newest first with no repeats.
        var years = boardData.Projects.Select(p => DateTimeOffset.TryParse(p.CreatedAt, out var created) ? created.ToLocalTime().Year : 0).Where(y => y > 0).Append(DateTime.Now.Year).Distinct().OrderByDescending(y => y).ToList();
        ProjectYearBox.SelectionChanged -= PeriodFilter_Changed;
        ProjectYearBox.Items.Clear();
        ProjectYearBox.Items.Add(new ComboBoxItem { Content = "すべての年", Tag = "" });
        foreach (int year in years)
            ProjectYearBox.Items.Add(new ComboBoxItem { Content = $"{year}年", Tag = year.ToString() });
        // Reselects the previous year tag by exact string. If that year is gone, "すべての年" is
        // chosen.
        ProjectYearBox.SelectedItem = ProjectYearBox.Items.Cast<ComboBoxItem>().FirstOrDefault(item => item.Tag?.ToString() == selected) ?? ProjectYearBox.Items[0];
        ProjectYearBox.SelectionChanged += PeriodFilter_Changed;
        // The month box is defaulted only when nothing is selected.
        if (ProjectMonthBox.SelectedIndex < 0) ProjectMonthBox.SelectedIndex = 0;
    }

    /// <summary>
    /// The empty tag of an "all" item does not parse, so it yields null, which means no limit.
    /// </summary>
    private static int? SelectedNumber(ComboBox? box) =>
        int.TryParse((box?.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out int value) ? value : null;

    /// <summary>
    /// Three columns in one card: the rank chip, the project name in column 1 and the priority
    /// reason in column 2.
    /// </summary>
    private static Border Ranking(ProjectRow row)
    {
        var grid = HeaderGrid();
        grid.Children.Add(Rank(row.Project.Priority));
        var name = Text(row.Project.Name, 17, true);
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        var reason = Text(row.Project.PriorityReason, 14, false);
        reason.Foreground = R("InkSub");
        Grid.SetColumn(reason, 2);
        grid.Children.Add(reason);
        return Card(grid);
    }

    private void Admin_Click(object sender, RoutedEventArgs e)
    {
        OpenAdmin(this);
    }

    private void OpenAdmin(Window owner)
    {
        // Permission is checked at the moment of the call. A non-admin gets a message and the
        // modal window is never created.
        if (!Permission.IsAdminNow(CurrentPerson))
        {
            MessageBox.Show(owner,
                            "この操作は管理者だけが実行できます。管理者に依頼してください。",
                            "管理者専用",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
            return;
        }

        new AdminWindow { Owner = owner }.ShowDialog();
    }

    #region ProjectInkboard row and project open

    /// <summary>
    /// Two grid rows share the columns. The top row holds rank, title line, kind and due date. The
    /// bottom row holds customer, edit bar and creator. Some cells span both rows.
    /// </summary>
    private Grid CompactRow(ProjectRow row, bool open)
    {
        var grid = new InvokableGrid
        {
            Cursor = Cursors.Hand,
            Height = (double)System.Windows.Application.Current.FindResource("ProgressRowHeight"),
            Background = R("ProgressTransparent")
        };

        void Add(UIElement element, int column, int rowIndex = 0, int rowSpan = 1)
        {
            Grid.SetColumn(element, column);
            Grid.SetRow(element, rowIndex);
            Grid.SetRowSpan(element, rowSpan);
            grid.Children.Add(element);
        }

        // A positive width is a fixed pixel width. Zero or less becomes a star column that takes
        // the remaining space.
        foreach (double width in ColumnWidths)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = width > 0 ? new GridLength(width) : new GridLength(1, GridUnitType.Star)
            });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());

        // Checks run in this order. A row whose name matches selectedProjectName gets Brand.
        // Otherwise an overdue row gets NgInk. Otherwise unconfirmed folder activity, or a row
        // that is not stopped, gets transparent. Only a confirmed stopped row gets WarnInk.
        Brush leftAccent = string.Equals(selectedProjectName, row.Project.Name, StringComparison.Ordinal)
            ? R("Brand")
            : row.IsOverdue
                ? R("NgInk")
                : FolderActivityIsUnconfirmed(row) || !row.LastUpdate.IsStopped
                    ? R("ProgressTransparent")
                    : R("WarnInk");
        // The accent strip spans both rows of column 0.
        Add(new Border { Width = 4, Background = leftAccent }, 0, 0, 2);
        Add(RankChip(row), 1);

        var client = Text(ProjectKind.CustomerText(row.Project.Customer), 12, false);
        client.Foreground = R(string.IsNullOrWhiteSpace(row.Project.Customer) ? "InkFaint" : "InkSub");
        client.TextTrimming = TextTrimming.CharacterEllipsis;
        client.TextWrapping = TextWrapping.NoWrap;
        client.Margin = new Thickness(6, 0, 0, 0);
        client.HorizontalAlignment = HorizontalAlignment.Center;
        Add(client, 1, 1);

        // The DockPanel fills its last child. titleMeta is docked right and added before
        // titleText, so the name takes the space left over and is trimmed with an ellipsis first.
        var title = new DockPanel
        {
            LastChildFill = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        var titleMeta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Children.Add(new Border
        {
            BorderBrush = R("Brand"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 0, 4, 0),  // 上下を消して 1 段の高さにそろえる
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "プロジェクト",
            Child = new TextBlock { Text = "P", Foreground = R("Brand"), FontWeight = FontWeights.Bold, FontSize = 11 }
        });
        title.Children.Add(new TextBlock
        {
            Text = row.Project.ProjectNumber + "　",
            FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = R("Brand"),
            VerticalAlignment = VerticalAlignment.Center
        });
        var titleText = new TextBlock
        {
            Text = row.Project.Name,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = row.Project.Name
        };
        // Unconfirmed folder activity outranks the stopped-days warning. Only one of the two is
        // shown.
        if (FolderActivityIsUnconfirmed(row))
            titleMeta.Children.Add(new TextBlock
            {
                Text = $"　⚠ {FolderActivityStatus(row)}",
                FontSize = 11,
                Foreground = R("WarnInk"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "資料の最終更新は今確認できていません。［更新］で再確認してください。"
            });
        else if (row.LastUpdate.IsStopped)
            titleMeta.Children.Add(new TextBlock
            {
                Text = $"　⚠ {row.LastUpdate.Days} 日止まり",
                FontSize = 11,
                Foreground = R("NgInk"),
                VerticalAlignment = VerticalAlignment.Center
            });
        // The counts are shown in order as L, M and S. The tooltip says they total everything
        // under the project.
        var (textCount, imageCount, placeCount) = CountsOf(row.Project);
        titleMeta.Children.Add(new TextBlock
        {
            Text = $"　L {textCount} ｜ M {imageCount} ｜ S {placeCount}",
            FontSize = 11,
            Foreground = R("InkSub"),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "このProjectの中にある Lタスク・Mタスク・Sタスクの数（配下ぜんぶの合計）"
        });
        int unread = UnreadOf(row.Project);
        // The new-arrival marker appears only when there is at least one unread chat.
        if (unread > 0)
        {
            var newArrival = new TextBlock
            {
                Text = "　新着あり",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = R("NgInk"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = $"自分がまだ見ていないチャットが {unread}件 あります。開くと既読になります。"
            };
            AutomationProperties.SetAutomationId(newArrival, "S006-NEW-ARRIVAL");
            titleMeta.Children.Add(newArrival);
        }
        // The dock must be set before titleMeta is added, and titleText must be added last so it
        // is the child that fills.
        DockPanel.SetDock(titleMeta, Dock.Right);
        title.Children.Add(titleMeta);
        title.Children.Add(titleText);
        Add(title, 2);

        var editButton = MiniBar(row);
        editButton.Margin = new Thickness(8, 0, 16, 0);
        Add(editButton, 2, 1);

        var kind = new Border
        {
            Background = R("MutedBg"),
            CornerRadius = (CornerRadius)System.Windows.Application.Current.FindResource("ProgressSquareTagRadius"),
            Padding = new Thickness(0, 3, 0, 3),
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = ProjectKind.Explain(row.Project.Kind),
            Child = new TextBlock
            {
                Text = ProjectKind.Normalize(row.Project.Kind),
                Foreground = R("MutedInk"),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        Add(kind, 3);
        // The member count goes into the creator line under the kind tag.
        int memberCount = ProjectMembersView.Names(row.Project).Count;
        var origin = Text(CreatorLine(row.Project.Creator, memberCount), 11, false);
        origin.Foreground = R("InkSub");
        origin.TextTrimming = TextTrimming.CharacterEllipsis;
        origin.TextWrapping = TextWrapping.Wrap;
        origin.Margin = new Thickness(6, 0, 6, 0);
        Add(origin, 3, 1);
        var due = Text(row.EndDateText, 12, false);
        if (row.IsOverdue)
        {
            due.Foreground = R("NgInk");
            due.FontWeight = FontWeights.Bold;
        }
        else
        {
            due.Foreground = R("InkSub");
        }
        Add(due, 4, 0, 2);
        int openTaskCount = row.OpenTaskCount;
        var count = Text(openTaskCount.ToString(), 12, false);
        count.HorizontalAlignment = HorizontalAlignment.Center;
        // Ten or more open tasks turns the count NgInk and bold. Nine stays InkSub.
        count.Foreground = R(row.OpenTaskCount >= 10 ? "NgInk" : "InkSub");
        if (row.OpenTaskCount >= 10)
            count.FontWeight = FontWeights.Bold;
        Add(count, 5, 0, 2);
        Add(new TextBlock
        {
            Text = "›",
            FontSize = 15,
            Foreground = R("InkFaint"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "押すと、このProjectの表紙が開きます"
        }, 6, 0, 2);

        // A left-button release and the grid's Invoked callback both lead to the same OpenProject
        // call.
        grid.MouseLeftButtonUp += (_, _) => OpenProject(row.Project);
        grid.Invoked = () => OpenProject(row.Project);
        // Gives the row the project's name for UI Automation.
        AutomationProperties.SetName(grid, row.Project.Name);
        grid.ToolTip = "押すと、このプロジェクトの基本情報が開きます。";
        return grid;
    }
    #endregion
}
