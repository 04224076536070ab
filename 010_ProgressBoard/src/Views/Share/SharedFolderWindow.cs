/*
 * Shows one project's shared folder as a WPF window built entirely in code: a left list of
 * top-level member folders and a right list of the selected folder's contents. Every permission
 * check and file operation is delegated to SharedFolderService, and this class only turns its
 * ShareResult values into status text and button states. Reload rebuilds the folder list and then
 * ShowFolder fills the file list, after which UpdateButtons recomputes which actions the current
 * actor may use. A shared busy flag blocks other changing actions while an import or overwrite
 * runs on a worker thread. The public *Now, *Async and *ForTest members run the same paths without
 * dialogs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using LandeRia;
using LandeRia.Storage;
using AltaRo;
using JalvoVo;
using ProgressBoard.Application;
using ProgressBoard.Application.Share;
using ProgressBoard.Controls;
using ProgressBoard.Views.Common;

namespace ProgressBoard.Views.Share;

// [SCR-008]「共有フォルダ」画面。「共有フォルダ」という文字と、参加メンバー全員が見える断り書きを出す。
// 管理者だけが、メンバーのフォルダーと同じ段のフォルダーを作る・消す・一時保存から戻すことができる。
// 業務判定・ファイル操作は共有フォルダ層から呼ぶ。
public sealed class SharedFolderWindow : Window
{
    /// <summary>
    /// Built once in the constructor from the data folder, the project and the optional reload
    /// delegates; every listing and change goes through this instance.
    /// </summary>
    private readonly SharedFolderService service;
    private readonly string dataFolder;
    /// <summary>
    /// Identity used for all service calls, fixed for the window's lifetime; the admin-only buttons
    /// are shown or hidden from its IsAdmin at construction.
    /// </summary>
    private readonly ShareActor actor;
    private readonly ProjectData project;
    private readonly ListBox folderList = new() { MinWidth = 240 };
    private readonly ListBox fileList = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock hereText = new() { FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Button importButton;
    private readonly Button subFolderButton;
    private readonly Button topFolderButton;
    private readonly Button topFolderDeleteButton;
    private readonly Button overwriteButton;
    private readonly Button deleteButton;
    private readonly Button openButton;
    private readonly Button restoreButton;
    /// <summary>
    /// Full path of the folder shown on the right. It stays null until ShowFolder runs, and while
    /// it is null, importing and creating subfolders do nothing.
    /// </summary>
    private string? currentFolder;

    // 進行中の操作がある間は変更系のボタンを押せなくする（上書き・ファイルを入れる・フォルダーを作る・消すの二重実行を止める）。
    private const string BusyText = "× 前の処理がまだ終わっていません。　→ 終わってから、もう一度押してください。";
    private bool busy;

    /// <summary>
    /// The three optional delegates are not used here. They are handed straight to
    /// SharedFolderService; only the window itself checks null for project and actor.
    /// </summary>
    public SharedFolderWindow(ProjectData project, string dataFolder, ShareActor actor, Func<bool>? writesHeld = null, Func<ProjectData?>? reloadProject = null, Func<ShareActor, ShareActor?>? reloadActor = null)
    {
        this.project = project ?? throw new ArgumentNullException(nameof(project));
        this.actor = actor ?? throw new ArgumentNullException(nameof(actor));
        this.dataFolder = dataFolder;
        service = new SharedFolderService(dataFolder, project, writesHeld, reloadProject, reloadActor);

        Title = project.Name + "｜共有フォルダ";
        // Each size is capped at the screen's work area. The minimums are then capped at the
        // chosen size, so MinWidth never exceeds Width on a small screen.
        Width = Math.Min(1100, SystemParameters.WorkArea.Width);
        Height = Math.Min(700, SystemParameters.WorkArea.Height);
        MinWidth = Math.Min(820, Width);
        MinHeight = Math.Min(520, Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "PageBg");

        var root = new DockPanel();
        var header = new CommonHeaderBar { ScreenId = "SCR-008" };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var footer = new BrandFooter();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var banner = new Border { Padding = new Thickness(12, 6, 12, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
        banner.SetResourceReference(Border.BackgroundProperty, "ProgressSelectedBg");
        banner.SetResourceReference(Border.BorderBrushProperty, "Line");
        var bannerPanel = new DockPanel();
        // Make wires the click to the given Action, so closing needs no event arguments.
        var closeButton = Make("閉じる", "CTRL-SCR-008-SHARE-CLOSE", Close);
        DockPanel.SetDock(closeButton, Dock.Right);
        bannerPanel.Children.Add(closeButton);
        bannerPanel.Children.Add(new TextBlock
        {
            Text = "共有フォルダ　｜　" + project.Name + "　｜　参加メンバー全員が見られます。入れた物は、持ち主だけが上書き・削除できます。",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        banner.Child = bannerPanel;
        DockPanel.SetDock(banner, Dock.Top);
        root.Children.Add(banner);

        var body = new Grid { Margin = new Thickness(10) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        body.ColumnDefinitions.Add(new ColumnDefinition());

        var left = new DockPanel();
        var leftTop = new StackPanel();
        leftTop.Children.Add(new TextBlock { Text = "メンバーのフォルダー", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
        topFolderButton = Make("＋ 同じ段にフォルダーを作る（管理者）", "CTRL-SCR-008-SHARE-TOP-FOLDER", CreateTopFolder);
        topFolderButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        topFolderButton.Margin = new Thickness(0, 0, 0, 6);
        // These three admin buttons are collapsed rather than disabled for non-admins, so they
        // never appear. UpdateButtons still checks IsAdmin again before enabling them.
        topFolderButton.Visibility = actor.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        leftTop.Children.Add(topFolderButton);
        topFolderDeleteButton = Make("選んだ管理者フォルダーを消す", "CTRL-SCR-008-SHARE-TOP-FOLDER-DELETE", DeleteTopFolder);
        topFolderDeleteButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        topFolderDeleteButton.Margin = new Thickness(0, 0, 0, 6);
        topFolderDeleteButton.Visibility = actor.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        leftTop.Children.Add(topFolderDeleteButton);
        restoreButton = Make("一時保存から戻す（管理者）", "CTRL-SCR-008-SHARE-TRASH-RESTORE", OpenTrash);
        restoreButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        restoreButton.Margin = new Thickness(0, 0, 0, 6);
        restoreButton.Visibility = actor.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        leftTop.Children.Add(restoreButton);
        DockPanel.SetDock(leftTop, Dock.Top);
        left.Children.Add(leftTop);
        AutomationProperties.SetAutomationId(folderList, "CTRL-SCR-008-SHARE-FOLDERS");
        AutomationProperties.SetName(folderList, "メンバーのフォルダー");
        // Clearing the list in Reload also raises SelectionChanged with no selected item. The
        // pattern match ignores that, and it also ignores anything that is not a ShareFolder item.
        folderList.SelectionChanged += (_, _) =>
        {
            if (folderList.SelectedItem is ListBoxItem { Tag: ShareFolder folder })
            {
                ShowFolder(folder.Path);
            }
        };
        left.Children.Add(Card(folderList));
        body.Children.Add(left);

        var right = new DockPanel();
        var rightTop = new StackPanel();
        AutomationProperties.SetAutomationId(hereText, "CTRL-SCR-008-SHARE-HERE");
        rightTop.Children.Add(hereText);
        var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        importButton = Make("＋ ファイルを入れる", "CTRL-SCR-008-SHARE-IMPORT", ImportFiles);
        subFolderButton = Make("＋ フォルダーを作る", "CTRL-SCR-008-SHARE-SUB-FOLDER", CreateSubFolder);
        openButton = Make("開く", "CTRL-SCR-008-SHARE-OPEN", OpenSelected);
        overwriteButton = Make("上書き保存", "CTRL-SCR-008-SHARE-OVERWRITE", OverwriteSelected);
        deleteButton = Make("消す", "CTRL-SCR-008-SHARE-DELETE", DeleteSelected);
        foreach (var button in new[] { importButton, subFolderButton, openButton, overwriteButton, deleteButton })
        {
            button.Margin = new Thickness(0, 0, 6, 4);
            buttons.Children.Add(button);
        }
        rightTop.Children.Add(buttons);
        DockPanel.SetDock(rightTop, Dock.Top);
        right.Children.Add(rightTop);
        AutomationProperties.SetAutomationId(status, "CTRL-SCR-008-SHARE-STATUS");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        DockPanel.SetDock(status, Dock.Bottom);
        right.Children.Add(status);
        AutomationProperties.SetAutomationId(fileList, "CTRL-SCR-008-SHARE-FILES");
        AutomationProperties.SetName(fileList, "フォルダーの中");
        // A double-click opens whatever is selected: a file, a subfolder, or the "up" row.
        fileList.MouseDoubleClick += (_, _) => OpenSelected();
        fileList.SelectionChanged += (_, _) => UpdateButtons();
        right.Children.Add(Card(fileList));
        Grid.SetColumn(right, 2);
        body.Children.Add(right);

        root.Children.Add(body);
        Content = root;
        ImproveButtons.AttachTo(this, "プロジェクト管理", "共有フォルダ", () => MainWindow.CurrentPerson);
        // The first load passes no folder to keep, so Reload selects the first folder in the list
        // and shows its contents.
        Reload(null);
    }

    /// <summary>
    /// Read-only views of the status text and current folder, so callers can check the window's
    /// state without the UI.
    /// </summary>
    public string Status => status.Text;

    public string? CurrentFolder => currentFolder;

    /// <summary>
    /// Builds a delegate that re-reads the actor from the auth database each time it is called. It
    /// returns null if the database file is missing, the user id is not found, or anything throws.
    /// Otherwise it returns a copy of the current actor with the display name updated. IsAdmin
    /// becomes true only for an enabled user with the Admin role, and Stopped becomes true for a
    /// disabled user.
    /// </summary>
    public static Func<ShareActor, ShareActor?> ReloadActorFrom(string authFolder) => current =>
    {
        try
        {
            if (!File.Exists(Path.Combine(authFolder, "landeria.db")))
            {
                return null;
            }
            var user = new UserRepository(new AuthDatabase(authFolder, "landeria.db")).FindById(current.UserId);
            return user is null
                ? null
                : current with
                {
                    DisplayName = user.DisplayName,
                    IsAdmin = user.IsEnabled && user.Role == UserRole.Admin,
                    Stopped = !user.IsEnabled,
                };
        }
        catch (Exception)
        {
            return null;
        }
    };

    /// <summary>
    /// Entry point from another window. It refuses, with an information box, when there is no
    /// logged-in App.User or when the user is not a participant of the project. In either case no
    /// window is created.
    /// </summary>
    public static void Open(Window owner, ProjectData project, string dataFolder)
    {
        var user = App.User;
        if (user is null)
        {
            MessageBox.Show(owner, "共通ログインから開いた時だけ、共有フォルダを使えます。", "共有フォルダ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Stopped always starts false here. Only the ReloadActorFrom delegate can later report a
        // stopped user.
        var actor = new ShareActor(user.Id, user.DisplayName, user.Role == UserRole.Admin, App.BrokerLogin?.CentralSession?.OrganizationCode, false);
        if (!SharedFolderService.IsParticipant(project, actor))
        {
            MessageBox.Show(owner, "このプロジェクトの参加メンバーではないので、共有フォルダは使えません。", "共有フォルダ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Re-reads the project with the same ProjectId from the data file, and returns null on any
        // exception or when the project is no longer present.
        Func<ProjectData?> reloadProject = () =>
        {
            try
            {
                return new ProgressDataService().Load(MainWindow.FindDataPath()).Projects.FirstOrDefault(p => p.ProjectId == project.ProjectId);
            }
            catch (Exception)
            {
                return null;
            }
        };
        var reloadActor = ReloadActorFrom(NwsPaths.AuthFolder);
        var window = new SharedFolderWindow(project, dataFolder, actor, () => UpdateHoldWatch.HoldSeen, reloadProject, reloadActor);
        // WPF throws InvalidOperationException when Owner is set to a window that has not been
        // shown, so the owner is only attached while it is visible.
        if (owner.IsVisible)
        {
            window.Owner = owner;
        }
        window.ShowDialog();
    }

    /// <summary>
    /// Calls EnsureMemberFolders before listing. If that fails, both lists stay empty and the
    /// service message is shown. keepFolder is a path to return to after a change; null means
    /// select the first folder.
    /// </summary>
    private void Reload(string? keepFolder = null)
    {
        var ensured = service.EnsureMemberFolders(actor);
        folderList.Items.Clear();
        fileList.Items.Clear();
        if (!ensured.Ok)
        {
            hereText.Text = "";
            status.Text = ensured.Message;
            UpdateButtons();
            return;
        }
        foreach (var folder in service.ListFolders(actor))
        {
            // "(自分)" takes precedence, so a folder the actor owns is never labelled as
            // admin-created.
            string label = folder.IsOwn ? folder.Name + "（自分）" : folder.AdminCreated ? folder.Name + "（管理者が作ったフォルダー）" : folder.Name;
            var item = new ListBoxItem { Content = label, Tag = folder };
            AutomationProperties.SetName(item, label);
            folderList.Items.Add(item);
        }
        if (folderList.Items.Count == 0)
        {
            status.Text = "メンバーのフォルダーがまだありません。";
            UpdateButtons();
            return;
        }
        // The loop does not stop early, so the last top folder whose path is a case-insensitive
        // prefix of keepFolder wins. With no match, index 0 is selected. Setting SelectedIndex
        // raises SelectionChanged, which shows that top folder. If keepFolder still exists, the
        // next call then replaces the view with the deeper folder.
        int index = 0;
        if (keepFolder != null)
        {
            for (int i = 0; i < folderList.Items.Count; i++)
            {
                if (folderList.Items[i] is ListBoxItem { Tag: ShareFolder folder } && keepFolder.StartsWith(folder.Path, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                }
            }
        }
        folderList.SelectedIndex = index;
        if (keepFolder != null && Directory.Exists(keepFolder))
        {
            ShowFolder(keepFolder);
        }
    }

    /// <summary>
    /// Re-checks everything against fresh data before opening the trash window. It reloads the
    /// actor and the project and requires all of the following: an admin who is not stopped, a
    /// participant of the reloaded project, a null result from CompanyMarkGuard.Check, and no hold
    /// seen. Any failed check, or an I/O, access or invalid-operation exception, shows the same
    /// notChecked message.
    /// </summary>
    private void OpenTrash()
    {
        const string notChecked = "管理者と参加状態を確認できないため、一時保存を開いていません。ログインとProjectを確かめてください。";
        try
        {
            var current = ReloadActorFrom(NwsPaths.AuthFolder)(actor);
            var latest = new ProgressDataService().Load(MainWindow.FindDataPath()).Projects.FirstOrDefault(p => p.ProjectId == project.ProjectId);
            if (!Permission.IsAdminNow(null)
                || current == null
                || !current.IsAdmin
                || current.Stopped
                || latest == null
                || !SharedFolderService.IsParticipant(latest, current)
                || CompanyMarkGuard.Check(dataFolder, App.BrokerLogin?.CentralSession?.OrganizationCode) != null
                || UpdateHoldWatch.HoldSeen)
            {
                status.Text = notChecked;
                return;
            }
            new ProjectTrashWindow(dataFolder, latest, () => MainWindow.CurrentPerson ?? "", null, null, null) { Owner = this }.ShowDialog();
            // The trash dialog can put items back, so the lists are rebuilt afterwards while
            // staying in the same folder.
            Reload(currentFolder);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            status.Text = notChecked;
        }
    }

    private void ShowFolder(string folder)
    {
        currentFolder = folder;
        fileList.Items.Clear();
        var top = service.TopFolderOf(folder);
        // This is the part of the path under the top folder. For example, with top C:\s\alice and
        // folder C:\s\alice\docs\a, below is "docs\a" and the header reads "いま：alice › docs\a".
        // For the top folder itself, below is empty.
        string below = top != null && folder.Length > top.Path.Length ? folder.Substring(top.Path.Length).TrimStart('\\') : "";
        hereText.Text = top == null ? "" : below.Length == 0 ? "いま：" + top.Name : "いま：" + top.Name + "　›　" + below;
        if (top != null && below.Length > 0)
        {
            // This row's Tag is a string, the parent path, rather than a ShareFile. OpenSelected
            // checks for a string tag first and navigates up. The row is added only below the top
            // level.
            var up = new ListBoxItem { Content = "↑ 上のフォルダーへ", Tag = Path.GetDirectoryName(folder) };
            AutomationProperties.SetName(up, "上のフォルダーへ");
            fileList.Items.Add(up);
        }
        foreach (var file in service.ListFiles(actor, folder))
        {
            string label = file.IsFolder ? "［フォルダー］" + file.Name : $"{file.Name}　{file.Changed:yyyy-MM-dd HH:mm}　{Size(file.Size)}";
            var item = new ListBoxItem { Content = label, Tag = file };
            AutomationProperties.SetName(item, file.Name);
            fileList.Items.Add(item);
        }
        if (fileList.Items.Count == 0)
        {
            // The placeholder row has no Tag and is disabled. This keeps the Open button off (it
            // needs a non-null Tag) and makes SelectedFile return null.
            fileList.Items.Add(new ListBoxItem { Content = "まだ何もありません。", IsEnabled = false });
        }
        UpdateButtons();
    }

    /// <summary>
    /// Recomputes every button from the current folder, the selected item and busy. It runs after
    /// each view change and each selection change in the file list.
    /// </summary>
    private void UpdateButtons()
    {
        var top = currentFolder == null ? null : service.TopFolderOf(currentFolder);
        // A subfolder can only be created inside a member folder the actor owns. Admin-created
        // folders never count as owned, even for their creator.
        bool ownFolder = top != null && !top.AdminCreated && top.OwnerUserId == actor.UserId;
        var selected = SelectedFile();
        bool fileSelected = selected != null && !selected.IsFolder;

        importButton.IsEnabled = top != null && !busy;
        subFolderButton.IsEnabled = ownFolder && !busy;
        topFolderButton.IsEnabled = !busy;
        topFolderDeleteButton.IsEnabled = !busy && actor.IsAdmin && folderList.SelectedItem is ListBoxItem { Tag: ShareFolder { AdminCreated: true } };
        restoreButton.IsEnabled = !busy && actor.IsAdmin;
        subFolderButton.ToolTip = ownFolder ? null : "フォルダーを作れるのは、自分のフォルダーの下だけです";

        // The service decides whether a file may be overwritten or deleted. canChange needs a
        // file, not a folder, to be selected.
        bool canChange = top != null && fileSelected && service.CanChange(actor, top, selected!.Path);
        // A subfolder can be deleted by an admin inside an admin-created folder, or by the owner
        // inside a member folder. The top folder itself is never a deletable selection here.
        bool canDeleteFolder = top != null
            && selected != null
            && selected.IsFolder
            && (top.AdminCreated ? actor.IsAdmin : top.OwnerUserId == actor.UserId)
            && !string.Equals(selected.Path, top.Path, StringComparison.OrdinalIgnoreCase);

        overwriteButton.IsEnabled = canChange && !busy;
        deleteButton.IsEnabled = (canChange || canDeleteFolder) && !busy;
        overwriteButton.ToolTip = canChange
            ? null
            : top != null && top.AdminCreated
                ? "管理者が作ったフォルダーのファイルを上書き・削除できるのは、そのファイルを入れた人とユーザ管理者だけです。"
                : "上書き保存は、自分のフォルダーのファイルだけです";
        deleteButton.ToolTip = canChange || canDeleteFolder ? null : "選んだ項目を削除する権限がありません";
        openButton.IsEnabled = fileList.SelectedItem is ListBoxItem { Tag: not null };
    }

    /// <summary>
    /// Returns null for the up row, the placeholder, or no selection.
    /// </summary>
    private ShareFile? SelectedFile() =>
        fileList.SelectedItem is ListBoxItem { Tag: ShareFile file } ? file : null;

    private void OpenSelected()
    {
        // The up row is handled first because its tag is a path string, not a ShareFile.
        if (fileList.SelectedItem is ListBoxItem { Tag: string parent })
        {
            ShowFolder(parent);
            return;
        }
        var file = SelectedFile();
        if (file == null)
        {
            return;
        }
        if (file.IsFolder)
        {
            ShowFolder(file.Path);
            return;
        }
        // Files are launched through the shell. Only failures are written to the status line.
        var result = OpenNow(file.Path, true);
        if (!result.Ok)
        {
            status.Text = "× " + result.Message;
        }
    }

    /// <summary>
    /// Asks the service whether the path may be opened. On refusal it reloads the lists before
    /// returning the failure. launch false only performs the check. The process is started from
    /// result.Path, the path the service returns, not the path passed in.
    /// </summary>
    public ShareResult OpenNow(string path, bool launch)
    {
        var result = service.CanOpen(actor, path);
        if (!result.Ok)
        {
            Reload(currentFolder);
            return result;
        }
        if (!launch)
        {
            return result;
        }
        try
        {
            Process.Start(new ProcessStartInfo(result.Path) { UseShellExecute = true });
            return result;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return ShareResult.Fail("開けませんでした。", "ファイルの種類に合うアプリがあるか確かめてください。");
        }
    }

    private void ImportFiles()
    {
        if (currentFolder == null)
        {
            status.Text = "入れる先のフォルダーを、左の一覧から選んでください。";
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "共有フォルダへ入れるファイルを選んでください",
            Filter = "すべてのファイル (*.*)|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            status.Text = "入れるのをやめました。何も変えていません。";
            return;
        }
        // The task is discarded, so the dialog handler returns at once and progress is reported
        // through the status line.
        _ = ImportPathsAsync(dialog.FileNames);
    }

    /// <summary>
    /// The target folder is captured before the first await, so all files go to the folder chosen
    /// at the start even if the view changes meanwhile. Files are imported one at a time in order,
    /// each on a worker thread. The results are collected in the same order as the input paths.
    /// </summary>
    public async Task<IReadOnlyList<ShareResult>> ImportPathsAsync(IEnumerable<string> paths)
    {
        var results = new List<ShareResult>();
        string? folder = currentFolder;
        if (folder == null)
        {
            return results;
        }
        if (busy)
        {
            status.Text = BusyText;
            return results;
        }
        var list = paths.ToList();
        // Buttons are disabled directly instead of through UpdateButtons. The Reload after the
        // loop turns them back on from the fresh state.
        busy = true;
        foreach (var button in new[] { overwriteButton, deleteButton, importButton, subFolderButton, topFolderButton, topFolderDeleteButton })
        {
            button.IsEnabled = false;
        }
        try
        {
            foreach (var path in list)
            {
                // Shows the finished lines plus the current file. The remaining count includes the
                // file being imported: with 3 files, the second pass shows 3 − 1 = 2.
                status.Text = string.Join("\n", results
                    .Select(r => (r.Ok ? "✓ " : "× ") + r.Message)
                    .Append($"…「{Path.GetFileName(path)}」を入れています（残り {list.Count - results.Count} 件）"));
                var result = await Task.Run(() => service.ImportFile(actor, folder, path));
                results.Add(result);
            }
        }
        finally
        {
            // busy is cleared in finally, so a throwing import does not leave every changing
            // button blocked.
            busy = false;
        }
        status.Text = string.Join("\n", results.Select(r => (r.Ok ? "✓ " : "× ") + r.Message));
        Reload(folder);
        return results;
    }

    /// <summary>
    /// A synchronous variant that imports on the calling thread into currentFolder and reloads
    /// afterwards. It does not consult busy.
    /// </summary>
    public IReadOnlyList<ShareResult> ImportPaths(IEnumerable<string> paths)
    {
        var results = new List<ShareResult>();
        if (currentFolder == null)
        {
            return results;
        }
        foreach (var path in paths)
        {
            results.Add(service.ImportFile(actor, currentFolder, path));
        }
        status.Text = string.Join("\n", results.Select(r => (r.Ok ? "✓ " : "× ") + r.Message));
        Reload(currentFolder);
        return results;
    }

    private void CreateSubFolder()
    {
        if (currentFolder == null)
        {
            return;
        }
        if (busy)
        {
            status.Text = BusyText;
            return;
        }
        var input = new TextInputWindow("新しいフォルダーの名前を入れてください。", "") { Owner = this, Title = "フォルダーを作る" };
        if (input.ShowDialog() != true)
        {
            status.Text = "作るのをやめました。";
            return;
        }
        // The status line shows the result's message with a ✓ or × mark; the Now method has
        // already reloaded the lists.
        var result = CreateSubFolderNow(input.Value);
        status.Text = (result.Ok ? "✓ " : "× ") + result.Message;
    }

    /// <summary>
    /// Dialog-free path for creating a subfolder, also public. It fails with a message instead of
    /// throwing when no folder is shown or another operation is running.
    /// </summary>
    public ShareResult CreateSubFolderNow(string name)
    {
        if (currentFolder == null)
        {
            return ShareResult.Fail("作る先のフォルダーを選んでください。", "左の一覧から選んでください。");
        }
        if (busy)
        {
            return ShareResult.Fail("前の処理がまだ終わっていません。", "終わってから、もう一度押してください。");
        }
        var result = service.CreateSubFolder(actor, currentFolder, name);
        Reload(currentFolder);
        return result;
    }

    private void CreateTopFolder()
    {
        if (busy)
        {
            status.Text = BusyText;
            return;
        }
        var input = new TextInputWindow("メンバーのフォルダーと同じ段に作る、フォルダーの名前を入れてください。", "") { Owner = this, Title = "フォルダーを作る（管理者）" };
        if (input.ShowDialog() != true)
        {
            status.Text = "作るのをやめました。";
            return;
        }
        var result = CreateTopFolderNow(input.Value);
        status.Text = (result.Ok ? "✓ " : "× ") + result.Message;
    }

    public ShareResult CreateTopFolderNow(string name)
    {
        if (busy)
        {
            return ShareResult.Fail("前の処理がまだ終わっていません。", "終わってから、もう一度押してください。");
        }
        var result = service.CreateTopFolder(actor, name);
        // When creation succeeds, result.Path points at the new folder and Reload selects it.
        // Otherwise the view stays on the current folder.
        Reload(result.Path ?? currentFolder);
        return result;
    }

    private void OverwriteSelected()
    {
        var file = SelectedFile();
        if (file == null || file.IsFolder)
        {
            status.Text = "上書きするファイルを一覧から選んでください。";
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "「" + file.Name + "」を上書きするファイルを選んでください",
            Filter = "すべてのファイル (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true)
        {
            status.Text = "上書きをやめました。何も変えていません。";
            return;
        }
        // Runs in the background like import. The target is the selected file's path and the
        // source is the file picked in the dialog.
        _ = OverwriteAsync(file.Path, dialog.FileName);
    }

    /// <summary>
    /// Blocks other changes while the service copies the source over the target on a worker thread.
    /// In finally, busy is cleared before Reload, so the UpdateButtons call inside Reload can
    /// enable the buttons again.
    /// </summary>
    public async Task<ShareResult> OverwriteAsync(string targetPath, string sourcePath)
    {
        if (busy)
        {
            return ShareResult.Fail("前の上書きがまだ終わっていません。", "終わってから、もう一度押してください。");
        }
        busy = true;
        foreach (var button in new[] { overwriteButton, deleteButton, importButton, subFolderButton, topFolderButton, topFolderDeleteButton })
        {
            button.IsEnabled = false;
        }
        status.Text = "…「" + Path.GetFileName(targetPath) + "」を上書きしています";
        try
        {
            var result = await Task.Run(() => service.OverwriteFile(actor, targetPath, sourcePath));
            status.Text = (result.Ok ? "✓ " : "× ") + result.Message;
            return result;
        }
        finally
        {
            busy = false;
            Reload(currentFolder);
        }
    }

    private void DeleteSelected()
    {
        var file = SelectedFile();
        if (file == null)
        {
            status.Text = "消すファイルか下位フォルダーを一覧から選んでください。";
            return;
        }
        if (busy)
        {
            status.Text = BusyText;
            return;
        }
        // Deleting a subfolder asks about "it and its contents", because DeleteNow moves the whole
        // folder.
        if (MessageBox.Show(this, $"「{file.Name}」{(file.IsFolder ? "とその中身" : "")}をProject専用の一時保存へ移します。戻すのは管理者だけです。よろしいですか。", "共有フォルダ", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            status.Text = "消すのをやめました。";
            return;
        }
        var result = DeleteNow(file.Path);
        status.Text = (result.Ok ? "✓ " : "× ") + result.Message;
    }

    /// <summary>
    /// Only admin-created top folders can be chosen here. Member folders fail the pattern match and
    /// get the hint message.
    /// </summary>
    private void DeleteTopFolder()
    {
        if (folderList.SelectedItem is not ListBoxItem { Tag: ShareFolder { AdminCreated: true } folder })
        {
            status.Text = "管理者が作ったフォルダーを左の一覧から選んでください。";
            return;
        }
        if (busy)
        {
            status.Text = BusyText;
            return;
        }
        if (MessageBox.Show(this, "「" + folder.Name + "」とその中身をProject専用の一時保存へ移します。戻すのは管理者だけです。よろしいですか。", "共有フォルダ", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        var result = service.DeleteFolder(actor, folder.Path);
        // The deleted folder was the selected one, so the view goes back to the first folder. The
        // status is set after Reload so it survives any message Reload writes.
        Reload(null);
        status.Text = (result.Ok ? "✓ " : "× ") + result.Message;
    }

    /// <summary>
    /// Chooses folder or file deletion by what exists on disk at the path now. A path that no
    /// longer exists goes to DeleteFile.
    /// </summary>
    public ShareResult DeleteNow(string path)
    {
        if (busy)
        {
            return ShareResult.Fail("前の処理がまだ終わっていません。", "終わってから、もう一度押してください。");
        }
        var result = Directory.Exists(path) ? service.DeleteFolder(actor, path) : service.DeleteFile(actor, path);
        Reload(currentFolder);
        return result;
    }

    public bool IsBusy => busy;

    public void ShowFolderForTest(string folder) => ShowFolder(folder);

    /// <summary>
    /// Selects the first file row whose path matches case-insensitively. Selecting it raises
    /// SelectionChanged, which runs UpdateButtons. If nothing matches, the selection is left
    /// unchanged.
    /// </summary>
    public void SelectFileForTest(string path)
    {
        for (int i = 0; i < fileList.Items.Count; i++)
        {
            if (fileList.Items[i] is ListBoxItem { Tag: ShareFile file } && string.Equals(file.Path, path, StringComparison.OrdinalIgnoreCase))
            {
                fileList.SelectedIndex = i;
                return;
            }
        }
    }

    public bool DeleteButtonEnabled => deleteButton.IsEnabled;

    public bool SubFolderButtonEnabled => subFolderButton.IsEnabled;

    /// <summary>
    /// Below 1 MiB it shows whole kilobytes, truncated and at least 1. For example, 500 bytes shows
    /// 1 KB and 1536 bytes shows 1 KB. From 1 MiB up it shows megabytes with one decimal, so
    /// 1572864 bytes shows 1.5 MB.
    /// </summary>
    private static string Size(long bytes)
    {
        if (bytes < 1024 * 1024)
        {
            return $"{Math.Max(1L, bytes / 1024)} KB";
        }
        return $"{bytes / (1024.0 * 1024.0):0.0} MB";
    }

    /// <summary>
    /// Creates a button that uses the NwsButton style resource and the given automation id. The
    /// automation id is how UI automation finds each control.
    /// </summary>
    private static Button Make(string text, string id, Action click)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(10, 3, 10, 3),
            MinWidth = 0,
        };
        button.SetResourceReference(StyleProperty, "NwsButton");
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Wraps a list in a rounded, bordered card. The colours come from the CardBg and Line
    /// resources, so they follow theme changes.
    /// </summary>
    private static Border Card(UIElement child)
    {
        var border = new Border
        {
            Child = child,
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
        };
        border.SetResourceReference(Border.BackgroundProperty, "CardBg");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        return border;
    }
}
