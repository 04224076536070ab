/*
 * Shows a task's registered files and named links, and lets the user add files from a file dialog
 * or by dropping them, open them, move them to temporary storage, and, for administrators, open
 * the restore window. Every data call goes to TaskImportantFiles. When a WindowAuthority was
 * supplied, the call uses the WithAuthority variant with the bundled actor and callbacks;
 * otherwise it uses the plain variant. After each change, Reload re-reads both lists. The bottom
 * status TextBlock is where results and errors are reported. Selecting a link copies it into the
 * name and url boxes and sets editingLinkId, which SaveUrl uses and then resets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ProgressBoard;

/// <summary>
/// タスクウィンドウから開く「重要ファイル」(2026-07-01)。
///
/// ファイルの一覧・登録・削除を行う。削除したファイルは一時保存へ移り、管理者が戻せる。
/// </summary>
public sealed class TaskImportantFilesWindow : Window
{
    /// <summary>
    /// The project passed in is handed to every TaskImportantFiles call together with taskId and
    /// dataFolder, which together identify which task's files and links are read and written.
    /// </summary>
    private readonly ProjectData project;
    private readonly Guid taskId;
    private readonly string dataFolder;
    /// <summary>
    /// The constructor stores null as an empty string, so the deletion calls always receive a
    /// non-null task name.
    /// </summary>
    private readonly string taskName;

    /// <summary>
    /// Carries the acting user plus callbacks that re-read the project and the actor and report
    /// whether writes are held; each WithAuthority call gets these members unchanged.
    /// </summary>
    private sealed record WindowAuthority(
        Application.Share.ShareActor Actor,
        Func<ProjectData> ReloadProject,
        Func<Application.Share.ShareActor, Application.Share.ShareActor> ReloadActor,
        Func<bool> WritesHeld);

    /// <summary>
    /// Null only when the public constructor is used; every handler checks it to choose between the
    /// plain and the WithAuthority call.
    /// </summary>
    private readonly WindowAuthority? authority;

    private readonly ListBox files = new();
    private readonly ListBox links = new();
    private readonly TextBox name = new();
    private readonly TextBox url = new();
    private readonly TextBlock status = new();
    /// <summary>
    /// Guid.Empty means no link is being edited, so SaveUrl reports a new registration; any other
    /// value is the id of the selected link and is reported as an update.
    /// </summary>
    private Guid editingLinkId = Guid.Empty;

    /// <summary>
    /// The default reads MainWindow.CurrentPerson on every call and yields an empty string when it
    /// is null; the constructor replaces it when an authority is given.
    /// </summary>
    public Func<string> CurrentPerson { get; set; } = () => MainWindow.CurrentPerson ?? "";

    public TaskImportantFilesWindow(ProjectData project, Guid taskId, string taskName,
                                    string dataFolder)
        : this(project, taskId, taskName, dataFolder, null) { }

    internal TaskImportantFilesWindow(ProjectData project, Guid taskId, string taskName,
                                      string dataFolder, Application.Share.ShareActor? actor,
                                      Func<ProjectData> reloadProject,
                                      Func<Application.Share.ShareActor, Application.Share.ShareActor> reloadActor,
                                      Func<bool> writesHeld)
        : this(project, taskId, taskName, dataFolder,
               new WindowAuthority(actor!,
                                   reloadProject, reloadActor, writesHeld))
    {
    }

    private TaskImportantFilesWindow(ProjectData project, Guid taskId, string taskName,
                                     string dataFolder, WindowAuthority? authority)
    {
        this.project = project;
        this.taskId = taskId;
        this.dataFolder = dataFolder;
        this.taskName = taskName ?? "";
        this.authority = authority;
        // A property initializer runs before this body, so with an authority the actor's display
        // name wins unless a caller sets CurrentPerson after construction.
        if (authority is not null) CurrentPerson = () => authority.Actor.DisplayName;
        Title = taskName + "｜重要ファイル";
        Width = 900; Height = 620; MinWidth = 760; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel();

        // ワークスペースのヘッダーレール（2026-07-11、設計書どおり）。
        var topbar = new Border { Padding = new Thickness(12, 5, 12, 5), BorderThickness = new Thickness(0, 0, 0, 1) };
        topbar.SetResourceReference(Border.BackgroundProperty, "ProgressSelectedBg");
        topbar.SetResourceReference(Border.BorderBrushProperty, "Line");
        var topDock = new DockPanel();
        var closeBtn = Button("閉じる", "CTRL-SCR-013-DOCUMENTS-EXIT",
                              (_, _) => Close());
        // As the cancel button, Esc also closes the window.
        closeBtn.IsCancel = true;
        DockPanel.SetDock(closeBtn, Dock.Right);
        topDock.Children.Add(closeBtn);
        topDock.Children.Add(new TextBlock
        {
            Text = "重要ファイル\u3000｜\u3000" + project.Name + "\u3000›\u3000" + taskName,
            FontSize = 16, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        topbar.Child = topDock;
        DockPanel.SetDock(topbar, Dock.Top);
        root.Children.Add(topbar);

        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(12, 0, 12, 8);
        status.SetResourceReference(TextBlock.ForegroundProperty, "ProgressNgLine");
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        var grid = new Grid { Margin = new Thickness(10, 8, 10, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var left = new DockPanel();
        var fileCap = Caption("ファイル");
        DockPanel.SetDock(fileCap, Dock.Top);
        left.Children.Add(fileCap);
        var addBtn = Button("ファイルを登録", "CTRL-SCR-013-FILE-ADD", ChooseFiles, true);
        addBtn.HorizontalAlignment = HorizontalAlignment.Left;
        DockPanel.SetDock(addBtn, Dock.Top);
        left.Children.Add(addBtn);
        var drop = new Border
        {
            Height = 80, Margin = new Thickness(0, 6, 0, 0), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(6), AllowDrop = true,
            Background = Brushes.Transparent,
            Child = new TextBlock { Text = "ここへファイルをドラッグ＆ドロップ", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        drop.SetResourceReference(Border.BorderBrushProperty, "ProgressInfoBorder");
        AutomationProperties.SetAutomationId(drop, "CTRL-SCR-013-FILE-DROP");
        // Copy is offered only when the dragged data holds files; other data shows the no-drop
        // cursor. Handled stops the event from being processed further.
        drop.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        drop.Drop += DropFiles;
        DockPanel.SetDock(drop, Dock.Top);
        left.Children.Add(drop);
        var listHead = Caption("登録済み（ダブルクリックで開く）");
        DockPanel.SetDock(listHead, Dock.Top);
        left.Children.Add(listHead);
        var fileButtons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        fileButtons.Children.Add(Button("選択ファイルを削除（一時保存へ）", "CTRL-SCR-013-FILE-DELETE", DeleteFile));
        var restore = Button("一時保存から戻す（管理者）", "CTRL-SCR-013-FILE-RESTORE", OpenTrash);
        // The ?? binds tighter than ?:, so the actor's IsAdmin decides visibility when there is an
        // authority, and Permission.IsAdminNow() decides it otherwise. OpenTrash checks admin
        // rights again at click time.
        restore.Visibility = authority?.Actor.IsAdmin ?? Permission.IsAdminNow()
            ? Visibility.Visible : Visibility.Collapsed;
        fileButtons.Children.Add(restore);
        DockPanel.SetDock(fileButtons, Dock.Bottom);
        left.Children.Add(fileButtons);
        files.MouseDoubleClick += OpenFile;
        left.Children.Add(files);
        grid.Children.Add(Card(left));

        Panel right = new DockPanel();
        var linkHead = Caption("表示名付きURL");
        DockPanel.SetDock(linkHead, Dock.Top);
        right.Children.Add(linkHead);
        var inputGrid = new Grid();
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        var nameBox = new StackPanel();
        nameBox.Children.Add(new TextBlock { Text = "表示名", FontSize = 11 });
        nameBox.Children.Add(name);
        inputGrid.Children.Add(nameBox);
        var urlBox = new StackPanel();
        urlBox.Children.Add(new TextBlock { Text = "URL（https:// から）", FontSize = 11 });
        urlBox.Children.Add(url);
        Grid.SetColumn(urlBox, 2);
        inputGrid.Children.Add(urlBox);
        name.Padding = new Thickness(4, 3, 4, 3);
        url.Padding = new Thickness(4, 3, 4, 3);
        AutomationProperties.SetAutomationId(name, "CTRL-SCR-013-URL-NAME");
        AutomationProperties.SetAutomationId(url, "CTRL-SCR-013-URL");
        DockPanel.SetDock(inputGrid, Dock.Top);
        right.Children.Add(inputGrid);
        var saveUrl = Button("URLを登録・更新", "CTRL-SCR-013-URL-SAVE", SaveUrl, true);
        saveUrl.HorizontalAlignment = HorizontalAlignment.Left;
        DockPanel.SetDock(saveUrl, Dock.Top);
        right.Children.Add(saveUrl);
        var urlHead = Caption("登録済み（ダブルクリックで開く）");
        DockPanel.SetDock(urlHead, Dock.Top);
        right.Children.Add(urlHead);
        var urlButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        urlButtons.Children.Add(Button("選択URLを開く", "CTRL-SCR-013-URL-OPEN", OpenUrl));
        urlButtons.Children.Add(Button("選択URLを削除", "CTRL-SCR-013-URL-DELETE", DeleteUrl));
        DockPanel.SetDock(urlButtons, Dock.Bottom);
        right.Children.Add(urlButtons);
        links.SelectionChanged += SelectUrl;
        // A double-click reuses OpenUrl, so it shows the same confirmation as the button.
        links.MouseDoubleClick += (_, _) => OpenUrl(links, new RoutedEventArgs());
        right.Children.Add(links);
        right.Children.Clear();
        // The note card sits in grid column 2, to the right of the 8-pixel gap column.
        var note = Card(new TextBlock { Text = "URL は、タスクの画面の「＋URL登録」から登録します。登録した URL はタスクの画面の一覧に出ます。", TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(note, 2);
        grid.Children.Add(note);

        root.Children.Add(grid);
        Content = root;
        Reload();
    }

    private static TextBlock Caption(string text)
    {
        return new TextBlock { Text = text, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 4) };
    }

    private static Border Card(UIElement child)
    {
        var b = new Border { Child = child, Padding = new Thickness(10), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
        b.SetResourceReference(Border.BackgroundProperty, "CardBg");
        b.SetResourceReference(Border.BorderBrushProperty, "Line");
        return b;
    }

    /// <summary>
    /// Wraps button creation so every button gets the same margin, a resource-looked-up style
    /// (primary or normal), an automation id for UI tests, and its click handler.
    /// </summary>
    private static Button Button(string text, string id, RoutedEventHandler click,
                                 bool primary = false)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 6, 6, 0), Padding = new Thickness(10, 3, 10, 3), MinWidth = 0 };
        b.SetResourceReference(FrameworkElement.StyleProperty, primary ? "NwsButtonPrimary" : "NwsButton");
        AutomationProperties.SetAutomationId(b, id);
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Called at the end of the constructor and after every add, delete, restore or save, so the
    /// lists always reflect storage rather than local edits.
    /// </summary>
    private void Reload()
    {
        try
        {
            files.ItemsSource = authority is null
                ? TaskImportantFiles.ListFiles(dataFolder, project, taskId)
                : TaskImportantFiles.ListFilesWithAuthority(dataFolder, project, taskId,
                                                           authority.Actor, authority.ReloadProject,
                                                           authority.ReloadActor);
            links.ItemsSource = authority is null
                ? TaskImportantFiles.LoadLinks(dataFolder, project, taskId)
                : TaskImportantFiles.LoadLinksWithAuthority(dataFolder, project, taskId,
                                                           authority.Actor, authority.ReloadProject,
                                                           authority.ReloadActor);
            // The lists show the Name and DisplayName properties of the returned items.
            files.DisplayMemberPath = nameof(TaskImportantFile.Name);
            links.DisplayMemberPath = nameof(TaskImportantLink.DisplayName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            files.ItemsSource = Array.Empty<TaskImportantFile>();
            links.ItemsSource = Array.Empty<TaskImportantLink>();
            status.Text = "参加と保存先を確認できないため、重要ファイルを表示していません。開き直すか管理者に相談してください。";
        }
    }

    /// <summary>
    /// Both file-adding paths go through here, so the dialog and the drop target behave the same,
    /// including the writes-held check when there is an authority.
    /// </summary>
    private DocumentFiles.AddResult AddFiles(IEnumerable<string> paths) =>
        authority is null
            ? TaskImportantFiles.AddFiles(dataFolder, project, taskId, paths)
            : TaskImportantFiles.AddFilesWithAuthority(dataFolder, project, taskId, paths,
                                                       authority.Actor, authority.ReloadProject,
                                                       authority.ReloadActor, authority.WritesHeld);

    private void ChooseFiles(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "すべてのファイル|*.*" };
        if (d.ShowDialog(this) != true) return;
        var result = AddFiles(d.FileNames);
        // For example, if 3 files are added the status reads "3件登録しました。" followed by the Reason
        // text; if none are added, only Reason is shown.
        status.Text = result.Added > 0 ? $"{result.Added}件登録しました。{result.Reason}" : result.Reason;
        Reload();
    }

    private void DropFiles(object sender, DragEventArgs e)
    {
        // Returns quietly when the drop holds no file list or an empty one.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped || dropped.Length == 0) return;
        // File.Exists is false for directories and missing paths, so a dropped folder is skipped
        // and not passed to AddFiles.
        var result = AddFiles(dropped.Where(System.IO.File.Exists));
        status.Text = result.Added > 0 ? $"{result.Added}件登録しました。{result.Reason}" : result.Reason;
        Reload();
    }

    private void OpenFile(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (files.SelectedItem is not TaskImportantFile file) return;
        // Files of a blocked type are refused before anything is launched.
        if (Application.Share.SharedFolderService.IsBlockedType(file.Path))
        {
            status.Text = "この種類のファイルは安全のため開けません。管理者に相談してください。";
            return;
        }
        // UseShellExecute makes the shell open the file with its associated program; any failure
        // is shown in the status line instead of being thrown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file.Path) { UseShellExecute = true }); }
        catch (Exception ex) { status.Text = "ファイルを開けませんでした：" + ex.Message; }
    }

    /// <summary>
    /// 削除の確認。既定では MessageDialogWindow で尋ねる。
    /// テストは ConfirmDelete で答えを差し替えられる（モーダルは CI の環境で無人になるため）。
    /// </summary>
    public Func<string, bool>? ConfirmDelete { get; set; }

    private void DeleteFile(object sender, RoutedEventArgs e)
    {
        if (files.SelectedItem is not TaskImportantFile file)
        {
            status.Text = "削除するファイルを選んでください。";
            return;
        }
        // The default confirmation is assigned only if nothing was set, so a test that sets
        // ConfirmDelete beforehand never reaches the modal dialog. The default is kept for later
        // deletions.
        ConfirmDelete ??= text =>
            Views.Common.MessageDialogWindow.AskChoice(this, "ファイルを削除", text,
                                                       "一時保存へ移す", "やめる");
        if (!ConfirmDelete(
                "「" + file.Name + "」を一時保存へ移します（消してはいません。管理者は 2 か月の間、戻せます）。よろしいですか？"))
        {
            status.Text = "削除をやめました。";
            return;
        }
        // The file is identified by name, not by path. DateTime.Now supplies the local deletion
        // time. The plain path records CurrentPerson(), while the authority path passes the actor.
        var result = authority is null
            ? TaskImportantFiles.TryDeleteFile(dataFolder, project, taskId, file.Name,
                                               CurrentPerson(), DateTime.Now, taskName)
            : TaskImportantFiles.TryDeleteFileWithAuthority(
                dataFolder, project, taskId, file.Name, authority.Actor, DateTime.Now, taskName,
                authority.ReloadProject, authority.ReloadActor, authority.WritesHeld);
        status.Text = result.Message;
        // The list is reloaded even when the result reports a failure, so the display matches
        // storage.
        Reload();
    }

    private void OpenTrash(object sender, RoutedEventArgs e)
    {
        // This check runs again at click time, so an admin status that changed after the window
        // opened is honored here. With an authority, the re-read actor must also be an admin.
        if (!Permission.IsAdminNow()
            || authority is not null && !(DocumentFiles.TryCurrent(project, authority.Actor, authority.ReloadProject, authority.ReloadActor,
                                                                   authority.WritesHeld, out _, out var fresh, out _) && fresh.IsAdmin))
        {
            status.Text = "一時保存から戻せるのは管理者だけです。";
            return;
        }
        // The restore window gets the CurrentPerson delegate itself, so it reads the name when it
        // needs it.
        var window = new Views.Common.ProjectTrashWindow(dataFolder, project, CurrentPerson)
        {
            Owner = this
        };
        window.ShowDialog();
        // Shown after the modal restore window closes, then the list is reloaded because files may
        // have come back.
        status.Text = window.LastMessage;
        Reload();
    }

    /// <summary>いま表示しているファイル一覧（テスト用の確認口）。</summary>
    public int FileCount => (files.ItemsSource as IReadOnlyList<TaskImportantFile>)?.Count ?? 0;

    /// <summary>一覧からファイルを選ぶ（テスト用）。</summary>
    public void SelectFileForTest(string name)
    {
        // If no file has that exact name, FirstOrDefault yields null and the selection is cleared.
        files.SelectedItem = (files.ItemsSource as IReadOnlyList<TaskImportantFile>)
            ?.FirstOrDefault(x => x.Name == name);
    }

    /// <summary>選択中のファイルを削除する（テスト用）。</summary>
    public void DeleteSelectedForTest()
    {
        // Runs the same path as the button, so ConfirmDelete and the status text apply here too.
        DeleteFile(files, new RoutedEventArgs());
    }

    public string StatusText => status.Text;

    private void SelectUrl(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection (for example after Reload replaces ItemsSource) returns here
        // without touching editingLinkId or the text boxes.
        if (links.SelectedItem is not TaskImportantLink selected) return;
        editingLinkId = selected.LinkId;
        name.Text = selected.DisplayName;
        url.Text = selected.Url;
        status.Text = "表示名またはURLを直して「URLを登録・更新」を押すと更新できます。";
    }

    private void SaveUrl(object sender, RoutedEventArgs e)
    {
        try
        {
            // Captured before the save so the message can still tell update from new registration
            // after the id is reset.
            bool editing = editingLinkId != Guid.Empty;
            if (authority is null)
                TaskImportantFiles.SaveLink(dataFolder, project, taskId, editingLinkId, name.Text, url.Text);
            else
                TaskImportantFiles.SaveLinkWithAuthority(
                    dataFolder, project, taskId, editingLinkId, name.Text, url.Text,
                    authority.Actor, authority.ReloadProject, authority.ReloadActor, authority.WritesHeld);
            status.Text = editing ? "URLを更新しました。" : "URLを登録しました。";
            editingLinkId = Guid.Empty;
            // The id and boxes are reset only on success. If SaveLink throws, the catch below
            // shows the message and keeps the input so the user can correct it.
            name.Clear(); url.Clear();
            Reload();
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void OpenUrl(object sender, RoutedEventArgs e)
    {
        if (links.SelectedItem is not TaskImportantLink selected)
        {
            status.Text = "開くURLを選んでください。";
            return;
        }
        // The full URL is shown and must be confirmed with OK before the shell is asked to open
        // it.
        if (System.Windows.MessageBox.Show(this, "次のURLを開きます。\n" + selected.Url, "URLを開く",
                                           MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            return;
        // UseShellExecute lets the shell pick the handler for the URL; a failure goes to the
        // status line.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(selected.Url) { UseShellExecute = true }); }
        catch (Exception ex) { status.Text = "URLを開けませんでした：" + ex.Message; }
    }

    private void DeleteUrl(object sender, RoutedEventArgs e)
    {
        if (links.SelectedItem is not TaskImportantLink selected)
        {
            status.Text = "削除するURLを選んでください。";
            return;
        }
        if (System.Windows.MessageBox.Show(this, "「" + selected.DisplayName + "」を一時保存へ移しますか。", "URLを削除",
                                           MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        // Unlike DeleteFile, the link is identified by its LinkId, and the confirmation uses
        // MessageBox directly rather than ConfirmDelete.
        var result = authority is null
            ? TaskImportantFiles.DeleteLink(dataFolder, project, taskId, selected.LinkId)
            : TaskImportantFiles.DeleteLinkWithAuthority(
                dataFolder, project, taskId, selected.LinkId, authority.Actor,
                authority.ReloadProject, authority.ReloadActor, authority.WritesHeld);
        status.Text = result.Message;
        // When the delete fails, the input boxes and editing state are kept and the list is not
        // reloaded.
        if (!result.Ok) return;
        editingLinkId = Guid.Empty; name.Clear(); url.Clear();
        Reload();
    }
}
