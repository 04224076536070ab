/*
 * Draws a clickable WPF tree of project explorer nodes into a panel, with one flat button per node
 * from ProjectExplorerTree.Build in the order it yields them. Saved nodes on a render that has a
 * project get three more things: a row with an expand toggle, a files panel below the row, and the
 * ability to accept files dragged from outside. Dropped files pass through the replaceable
 * DropFiles delegate. The default version sends Major, Middle and SmallTask nodes to that task's
 * important files, sends every other kind to the project documents, and returns a message for the
 * user. Which nodes show their files is kept in a static set of StableIds that lasts across Render
 * calls, so a redraw keeps each node open or closed, and Fill rebuilds a node's file list after a
 * toggle or a drop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ProgressBoard;

/// <summary>
/// 編成エクスプローラー（SCR-007）の木を画面に出す道具です。
/// ノードにファイルを落とすと、タスクなら重要ファイル、それ以外ならプロジェクトの資料に入ります。
/// </summary>
public static class ProjectExplorerBuilder
{
    /// <summary>
    /// Receives the project, the target node and the dropped paths, and returns the text shown in a
    /// message box. Setting it to null turns dropping off: drag-over then reports no effect, and
    /// Drop returns without doing anything.
    /// </summary>
    public static Func<ProjectData, ProjectExplorerNode, IReadOnlyList<string>, string> DropFiles { get; set; } = DefaultDrop;

    /// <summary>
    /// Static and keyed by StableId, so the open or closed state lives for the whole process. It is
    /// shared by every panel and screen that renders the same node.
    /// </summary>
    static readonly HashSet<Guid> Expanded = [];
    /// <summary>
    /// Frozen brushes cannot be changed, so one instance can back every button.
    /// </summary>
    static readonly Brush SelectedBrush = Frozen(Color.FromRgb(220, 233, 248));
    static readonly Brush HoverBrush = Frozen(Color.FromRgb(238, 243, 250));

    /// <summary>
    /// Clears the target and rebuilds all of it on each call. When open is null, every node button
    /// is disabled, because IsEnabled needs a callback. screenId only decides which automation IDs
    /// get assigned.
    /// </summary>
    public static void Render(Panel target, ProjectData project, ProgressStepSettings steps, ProjectExplorerSelection selected = null, Action<ProjectExplorerNode> open = null, string screenId = "SCR-007")
    {
        target.Children.Clear();
        foreach (ProjectExplorerNode node in ProjectExplorerTree.Build(project, steps, selected))
        {
            // Passing project here lets Add attach the drop handling and the file toggle; a null
            // project gives plain buttons.
            Add(target, node, open, screenId, project);
        }
    }

    static string DefaultDrop(ProjectData project, ProjectExplorerNode node, IReadOnlyList<string> files)
    {
        // The data folder is the directory of the data file path, and it falls back to "." when
        // GetDirectoryName yields null.
        string dataDir = Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
        try
        {
            // The three task kinds file into a per-task store addressed by StableId. Every other
            // kind, such as Project or Documents, goes to the shared project documents.
            if (node.Kind is ProjectExplorerNodeKind.Major or ProjectExplorerNodeKind.Middle or ProjectExplorerNodeKind.SmallTask)
            {
                DocumentFiles.AddResult taskResult = TaskImportantFiles.AddFiles(dataDir, project, node.StableId, files);
                // A count of zero is reported as a failure together with the Reason text. The
                // Reason is also added after a success, so partial skips are still shown.
                return taskResult.Added > 0
                    ? $"「{node.DisplayName}」の重要ファイルへ {taskResult.Added} 件入れました。{taskResult.Reason}"
                    : "入れられませんでした。" + taskResult.Reason;
            }
            DocumentFiles.AddResult result = DocumentFiles.Add(dataDir, project, files);
            return result.Added > 0
                ? $"プロジェクトの資料へ {result.Added} 件入れました。{result.Reason}"
                : "入れられませんでした。" + result.Reason;
        }
        catch (Exception ex)
        {
            // Turning any exception into a message means the Drop handler always gets a string to
            // show and never throws.
            return "入れられませんでした。" + ex.Message;
        }
    }

    /// <summary>
    /// Lists the display name and full path of every file under the node, using the same task or
    /// project split as DefaultDrop. Project documents are shown as folder, a full-width slash,
    /// then the name. Any exception gives an empty list, so Fill shows the empty hint instead of
    /// failing.
    /// </summary>
    static IReadOnlyList<(string Name, string Path)> FilesOf(ProjectData project, ProjectExplorerNode node)
    {
        string dataDir = Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
        try
        {
            if (node.Kind is ProjectExplorerNodeKind.Major or ProjectExplorerNodeKind.Middle or ProjectExplorerNodeKind.SmallTask)
            {
                return TaskImportantFiles.ListFiles(dataDir, project, node.StableId)
                    .Select(x => (x.Name, x.Path))
                    .ToList();
            }
            return DocumentFiles.List(dataDir, project)
                .Select(x => (x.Folder + "／" + x.Name, x.Path))
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<(string, string)>();
        }
    }

    static string FolderOf(ProjectData project, ProjectExplorerNode node)
    {
        string dataDir = Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
        // Non-task nodes open the project folder that EnsureFor returns. Task nodes ask
        // TaskImportantFiles for their own folder.
        if (node.Kind is not (ProjectExplorerNodeKind.Major or ProjectExplorerNodeKind.Middle or ProjectExplorerNodeKind.SmallTask))
        {
            return ProjectFolder.EnsureFor(dataDir, project).Path;
        }
        return TaskImportantFiles.Folder(dataDir, project, node.StableId, true);
    }

    /// <summary>
    /// Rebuilds the files panel from scratch so repeated calls never add duplicate rows. A
    /// collapsed node leaves the panel empty, which hides its files.
    /// </summary>
    static void Fill(Panel panel, ProjectData project, ProjectExplorerNode node)
    {
        panel.Children.Clear();
        if (!Expanded.Contains(node.StableId))
        {
            return;
        }

        // The indent grows with depth so files line up under their node. For example, depth 2
        // gives 2*8+26 = 42.
        double indent = node.Depth * 8 + 26;
        IReadOnlyList<(string Name, string Path)> files = FilesOf(project, node);
        foreach (var (name, path) in files)
        {
            var file = new Button
            {
                Content = "📄 " + name,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(indent, 1, 0, 1),
                Padding = new Thickness(6, 3, 6, 3),
                FontSize = 12,
                Background = Brushes.Transparent,
                ToolTip = path,
            };
            // TryFindResource looks up the element tree for the style. If the style is not found,
            // the button keeps the properties set above.
            if (panel.TryFindResource("BrilevioButton") is Style fileStyle)
            {
                file.Style = fileStyle;
            }
            AutomationProperties.SetAutomationId(file, "EXPLORER-FILE");
            // The path is opened by the shell with its default program. A failure is shown in a
            // message box and is not thrown out of the click handler.
            file.Click += (_, _) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Window.GetWindow(file), "開けませんでした。" + ex.Message, "ファイル", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };
            panel.Children.Add(file);
        }

        // The hint appears only when no files are listed, and it also covers the case where
        // listing failed.
        if (files.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "ファイルはまだありません（ここへドラッグで入れられます）",
                FontSize = 11,
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(indent, 2, 4, 2),
            });
        }

        var openFolder = new Button
        {
            Content = "📂 フォルダーを開く",
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(indent, 1, 0, 4),
            Padding = new Thickness(6, 3, 6, 3),
            FontSize = 11,
            Background = Brushes.Transparent,
        };
        if (panel.TryFindResource("BrilevioButton") is Style folderStyle)
        {
            openFolder.Style = folderStyle;
        }
        AutomationProperties.SetAutomationId(openFolder, "EXPLORER-OPEN-FOLDER");
        // The folder is created before it is opened, so the shell always has a target, even for a
        // task that has no files yet.
        openFolder.Click += (_, _) =>
        {
            try
            {
                string folder = FolderOf(project, node);
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(openFolder), "フォルダーを開けませんでした。" + ex.Message, "フォルダー", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        };
        panel.Children.Add(openFolder);
    }

    /// <summary>
    /// Adds one node to the target. It adds either a bare button or, for a saved node with a
    /// project, a row made of toggle and button followed by that node's files panel.
    /// </summary>
    static void Add(Panel target, ProjectExplorerNode node, Action<ProjectExplorerNode> open, string screenId, ProjectData project = null)
    {
        var filesPanel = new StackPanel();
        var button = new Button
        {
            Content = NodeContent(node),
            Tag = node,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(6, 4, 6, 4),
            FontWeight = node.IsSelected ? FontWeights.Bold : FontWeights.Normal,
            Background = node.IsSelected ? SelectedBrush : Brushes.Transparent,
            IsEnabled = node.IsSaved && open != null,
            Template = FlatTemplate(),
            Cursor = Cursors.Hand,
        };
        AutomationProperties.SetName(button, node.DisplayName);
        // The background is captured once, so mouse-leave restores the selected colour or
        // transparency. Hover never covers the selected highlight.
        Brush restBackground = button.Background;
        button.MouseEnter += (_, _) =>
        {
            if (!node.IsSelected)
            {
                button.Background = HoverBrush;
            }
        };
        button.MouseLeave += (_, _) => button.Background = restBackground;

        // The first matching arm wins, and only these combinations of screen, kind and display
        // name get an ID. For example, any Major on SCR-010 gets one, but on SCR-007 only two
        // names do. All others get an empty string and no ID.
        string automationId = (screenId, node.Kind) switch
        {
            ("SCR-007", ProjectExplorerNodeKind.Project) => "CTRL-SCR-007-001",
            ("SCR-007", ProjectExplorerNodeKind.Major) when node.DisplayName == "設備準備" => "CTRL-SCR-007-003",
            ("SCR-007", ProjectExplorerNodeKind.Major) when node.DisplayName == "電気工事" => "CTRL-SCR-007-004",
            ("SCR-009", ProjectExplorerNodeKind.Middle) when node.DisplayName == "電気工事" => "CTRL-SCR-009-003",
            ("SCR-009", ProjectExplorerNodeKind.SmallTask) when node.DisplayName == "配線確認" => "CTRL-SCR-009-004",
            ("SCR-010", ProjectExplorerNodeKind.Project) => "CTRL-SCR-010-001",
            ("SCR-010", ProjectExplorerNodeKind.Major) => "CTRL-SCR-010-002",
            ("SCR-010", ProjectExplorerNodeKind.Middle) => "CTRL-SCR-010-003",
            ("SCR-010", ProjectExplorerNodeKind.SmallTask) when node.DisplayName == "配線確認" => "CTRL-SCR-010-004",
            _ => "",
        };
        if (automationId.Length > 0)
        {
            AutomationProperties.SetAutomationId(button, automationId);
        }

        if (open != null)
        {
            button.Click += (_, _) => open(node);
        }

        // Dropping is only wired where there is a project to file into and the node is saved.
        if (project != null && node.IsSaved)
        {
            button.AllowDrop = true;
            bool isTask = node.Kind is ProjectExplorerNodeKind.Major or ProjectExplorerNodeKind.Middle or ProjectExplorerNodeKind.SmallTask;
            button.ToolTip = isTask
                ? "押すと「" + node.DisplayName + "」を開きます。ファイルを落とすと、このタスクの重要ファイルに入ります"
                : "押すと開きます。ファイルを落とすと、プロジェクトの資料に入ります";
            Brush normal = button.Background;
            // One handler serves both enter and over. It offers Copy only for file-list data while
            // a delegate is set, and it highlights the button only in that case. Marking the event
            // handled keeps the button's default drag handling from overriding the effect.
            DragEventHandler dragOver = (_, e) =>
            {
                bool canDrop = e.Data.GetDataPresent(DataFormats.FileDrop) && DropFiles != null;
                e.Effects = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
                if (canDrop)
                {
                    button.Background = Brushes.LightGoldenrodYellow;
                }
                e.Handled = true;
            };
            button.DragEnter += dragOver;
            button.DragOver += dragOver;
            button.DragLeave += (_, _) => button.Background = normal;
            button.Drop += (_, e) =>
            {
                button.Background = normal;
                // The highlight is cleared before any early return. If there is no delegate, no
                // file-path array, or the array is empty, the event is left unhandled.
                if (DropFiles == null || e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
                {
                    return;
                }
                e.Handled = true;
                string message = DropFiles(project, node, files);
                MessageBox.Show(Window.GetWindow(button), message, "ファイルを入れる", MessageBoxButton.OK, MessageBoxImage.Information);
                // Only an expanded node is refreshed. A collapsed node's panel stays empty until
                // the user opens it.
                if (Expanded.Contains(node.StableId))
                {
                    Fill(filesPanel, project, node);
                }
            };
        }

        if (project != null && node.IsSaved)
        {
            var row = new DockPanel { Margin = new Thickness(0) };
            // The toggle's left margin gives the indentation. For example, depth 1 gives 16, and
            // the button fills the rest of the row as the DockPanel's last child.
            var toggle = new Button
            {
                Content = Expanded.Contains(node.StableId) ? "▾" : "▸",
                Width = 20,
                Padding = new Thickness(0),
                Margin = new Thickness(node.Depth * 16, 1, 0, 1),
                ToolTip = "中のファイルを出す・しまう",
                Background = Brushes.Transparent,
                Foreground = Brushes.DimGray,
                FontSize = 12,
                Template = FlatTemplate(),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand,
            };
            AutomationProperties.SetAutomationId(toggle, "EXPLORER-FILES-TOGGLE");
            toggle.Click += (_, _) =>
            {
                // HashSet.Add returns false when the id is already present, so the same click
                // either opens or closes the node.
                if (!Expanded.Add(node.StableId))
                {
                    Expanded.Remove(node.StableId);
                }
                toggle.Content = Expanded.Contains(node.StableId) ? "▾" : "▸";
                Fill(filesPanel, project, node);
            };
            DockPanel.SetDock(toggle, Dock.Left);
            row.Children.Add(toggle);
            row.Children.Add(button);
            target.Children.Add(row);
            // The files panel is added straight after its row, so file entries appear directly
            // under their node.
            target.Children.Add(filesPanel);
            if (Expanded.Contains(node.StableId))
            {
                Fill(filesPanel, project, node);
            }
            return;
        }

        // Unsaved nodes, or renders without a project, get just the button, with no toggle, no
        // depth margin and no drop target.
        target.Children.Add(button);
    }

    static Brush Frozen(Color color)
    {
        // Freezing makes the brush read-only, and it can then be used from any thread.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Each call builds a new template: a rounded Border bound to Background and Padding around a
    /// vertically centred ContentPresenter. Because Background is template-bound, the hover,
    /// selected and drag colours set in code show up. The template has no pressed or focus visuals.
    /// </summary>
    static ControlTemplate FlatTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }

    static UIElement NodeContent(ProjectExplorerNode node)
    {
        // Picks the badge text and colour for each kind. Kinds without an arm, such as BasicInfo,
        // get an empty badge and show only the name.
        var (badge, color) = node.Kind switch
        {
            ProjectExplorerNodeKind.Project => ("P", Color.FromRgb(31, 95, 173)),
            ProjectExplorerNodeKind.Major => ("L", Color.FromRgb(43, 123, 208)),
            ProjectExplorerNodeKind.Middle => ("M", Color.FromRgb(62, 154, 142)),
            ProjectExplorerNodeKind.SmallTask => ("S", Color.FromRgb(138, 109, 192)),
            ProjectExplorerNodeKind.Documents => ("資", Color.FromRgb(136, 136, 136)),
            _ => ("", Colors.Gray),
        };

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        // The badge is drawn only when there is text for it, so unknown kinds do not get an empty
        // bordered box.
        if (badge.Length > 0)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = Frozen(color),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 18,
            };
            border.Child = new TextBlock
            {
                Text = badge,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Frozen(color),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            content.Children.Add(border);
        }

        var name = new TextBlock
        {
            Text = node.DisplayName,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = node.Kind == ProjectExplorerNodeKind.Project ? 14 : 13,
        };
        // Deleted nodes stay visible, with a suffix, grey dimmed text and a tooltip. The
        // automation ID is set on the name text, not on the button.
        if (node.Deleted)
        {
            name.Text = node.DisplayName + "（削除済み）";
            name.Foreground = Brushes.Gray;
            content.Opacity = 0.65;
            content.ToolTip = "削除済みのタスクです（消してはいません。記録は残ります）";
            AutomationProperties.SetAutomationId(name, "EXPLORER-NODE-DELETED");
        }
        content.Children.Add(name);
        return content;
    }

    static string Label(ProjectExplorerNodeKind kind) => kind switch
    {
        ProjectExplorerNodeKind.Project => "▼ ",
        ProjectExplorerNodeKind.BasicInfo => "▸ ",
        ProjectExplorerNodeKind.Major => "▸ ",
        ProjectExplorerNodeKind.Middle => "▸ ",
        ProjectExplorerNodeKind.SmallTask => "▸ ",
        ProjectExplorerNodeKind.Documents => "▸ ",
        _ => "",
    };
}
