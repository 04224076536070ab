/*
 * Shows the documents and saved URLs of one saved project, and lets the user register, filter,
 * delete, preview, print or export documents to PDF and manage those URLs. The constructor rejects
 * a project without an id and then calls Reload, which rebuilds both lists from
 * ProjectDocumentsWorkspace.Load and ProjectImportantLinkStore.Load. Handlers that change data
 * call Reload afterwards so the lists match what is stored. The fields selectedFiles, filter and
 * selectedLinkId carry state between handlers, and most outcomes are reported through HintText
 * instead of exceptions.
 */
using Microsoft.Win32;
using JalvoVo;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ProgressBoard.Application;
using ProgressBoard.Application.Share;
using ProgressBoard.Views.Common;
using ProgressBoard.Controls;
using ProgressBoard.Views.Project;
using ProgressBoard.Views.Share;
using MessageBox = System.Windows.MessageBox;

namespace ProgressBoard;

public partial class ProjectDocumentsWorkspaceWindow : Window
{
    private readonly ProjectData project;
    private readonly string dataFolder;
    /// <summary>
    /// Paths chosen in ChooseFile_Click wait here until RegisterSelected_Click registers at least
    /// one of them; an empty array means nothing is pending.
    /// </summary>
    private string[] selectedFiles = Array.Empty<string>();
    /// <summary>
    /// Reload reads this value; "documents" and "images" narrow the list, and any other value, such
    /// as "all", shows every item.
    /// </summary>
    private string filter = "all";
    /// <summary>
    /// Set when a link row is selected, passed to ProjectImportantLinkStore.Save, and reset to
    /// Guid.Empty after a successful save or delete.
    /// </summary>
    private Guid selectedLinkId;
    public ProjectDocumentsWorkspaceWindow(ProjectData project, string dataFolder)
    {
        ArgumentNullException.ThrowIfNull(project);
        // A project whose ProjectId is Guid.Empty is rejected before any UI is built.
        if (project.ProjectId == Guid.Empty) throw new ArgumentException("保存済みProjectIdが必要です。", nameof(project));
        this.project = project; this.dataFolder = dataFolder;
        InitializeComponent();
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "プロジェクト資料", ()=>MainWindow.CurrentPerson);
        Title = project.Name + "｜プロジェクト資料"; ProjectText.Text = project.Name;
        // Visibility is decided once, at construction; OpenTrash_Click checks admin rights again
        // when it is clicked.
        TrashRestoreButton.Visibility = Permission.IsAdminNow() ? Visibility.Visible : Visibility.Collapsed;
        Reload();
    }
    private void Reload()
    {
        ProjectDocumentsWorkspaceState state;
        // Only InvalidOperationException is handled: both lists are cleared, the main area is
        // disabled and the exception text is shown; other exceptions propagate to the caller.
        try { state = ProjectDocumentsWorkspace.Load(dataFolder, project); }
        catch (InvalidOperationException ex) { LinksList.Items.Clear(); DocumentsList.Items.Clear(); WorkspaceMain.IsEnabled = false; IdentityText.Text = ex.Message; ProjectFolderText.Text = "資料を表示できません。"; return; }
        // The count is of all items, not the filtered ones.
        WorkspaceMain.IsEnabled = true; IdentityText.Text = $"資料 {state.Items.Count} 件"; ProjectFolderText.Text = state.ProjectFolder;
        LinksList.Items.Clear(); foreach (var link in ProjectImportantLinkStore.Load(dataFolder, project)) LinksList.Items.Add(new ListBoxItem { Tag = link, Content = link.DisplayName });
        // Both filters compare DocumentFiles.KindOf labels with the image label, so "documents"
        // and "images" split the items with no overlap. For example, 5 items with 2 images show 3
        // rows under documents and 2 under images, while the count still says 5.
        DocumentsList.Items.Clear(); var visible = state.Items.AsEnumerable(); if (filter=="documents") visible = visible.Where(x=>DocumentFiles.KindOf(x.Path).Label!="画像"); if (filter=="images") visible = visible.Where(x=>DocumentFiles.KindOf(x.Path).Label=="画像");
        foreach (var item in visible) { var kind=DocumentFiles.KindOf(item.Path); DocumentsList.Items.Add(new ListBoxItem{Tag=item,Content=$"[{kind.Label}] {item.Name}　{item.Changed:yyyy-MM-dd HH:mm}　{DocumentFiles.SizeText(item.Size)}"}); }
        // Clearing the list also clears its selection, so whenever items exist the first row is
        // selected, which raises DocumentsList_SelectionChanged to fill the detail text.
        if (!state.Items.Any()) SelectedDocumentText.Text = "資料はまだありません。［資料を登録］で選ぶと、このプロジェクトの資料フォルダーへ登録します。";
        else if (DocumentsList.SelectedItem == null) DocumentsList.SelectedIndex = 0;
    }
    private void ProjectCover_Click(object s, RoutedEventArgs e) => Close();
    /// <summary>
    /// Each filter button only stores its value and rebuilds the list through Reload.
    /// </summary>
    private void FilterAll_Click(object s, RoutedEventArgs e) { filter="all"; Reload(); }
    private void FilterDocuments_Click(object s, RoutedEventArgs e) { filter="documents"; Reload(); }
    private void FilterImages_Click(object s, RoutedEventArgs e) { filter="images"; Reload(); }
    private void ChooseFile_Click(object s, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Title = "このプロジェクトへ登録する資料を選んでください", Filter = "すべてのファイル (*.*)|*.*", Multiselect = true };
        // Cancelling keeps any earlier selection in selectedFiles.
        if (d.ShowDialog(this) != true) { HintText.Text = "ファイル選択をキャンセルしました。既存資料は変更していません。"; return; }
        // The register button is enabled only when at least one file was picked.
        selectedFiles = d.FileNames; SelectedFileText.Text = string.Join("、", selectedFiles.Select(Path.GetFileName)); RegisterButton.IsEnabled = selectedFiles.Length > 0;
    }
    private void RegisterSelected_Click(object s, RoutedEventArgs e)
    {
        if (selectedFiles.Length == 0) { HintText.Text = "登録する資料を先に選んでください。"; return; }
        // With Added 2 and an empty Reason the hint is just the two-item success message; when
        // nothing was added the failure text is followed by Reason.
        var result = ProjectDocumentsWorkspace.Add(dataFolder, project, selectedFiles); HintText.Text = result.Added > 0 ? $"資料を {result.Added} 件登録しました。" + (result.Reason.Length>0 ? "　"+result.Reason : "") : "資料を登録できませんでした。" + result.Reason;
        // The pending files are kept when nothing was added, so the user can retry without
        // choosing them again.
        if (result.Added > 0) { selectedFiles = Array.Empty<string>(); SelectedFileText.Text = "ファイルはまだ選ばれていません。"; RegisterButton.IsEnabled = false; }
        Reload();
    }
    /// <summary>
    /// Returns the DocumentFiles.Item stored in the selected row's Tag, or null when no document
    /// row is selected.
    /// </summary>
    private DocumentFiles.Item? SelectedDocument() => DocumentsList.SelectedItem as ListBoxItem is { Tag: DocumentFiles.Item item } ? item : null;
    private void DeleteDocument_Click(object s, RoutedEventArgs e)
    {
        var item=SelectedDocument(); if (item==null) { HintText.Text="削除する資料を一覧から選んでください。"; return; }
        if (MessageBox.Show(this,"「"+item.Name+"」を一時保存へ移しますか？元の場所からは見えなくなります。","資料を削除",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
        // The message is shown either way, but the list is rebuilt only when the delete reports
        // Ok.
        var result=DocumentFiles.Delete(dataFolder,project,item.Path); HintText.Text=result.Message; if (result.Ok) Reload();
    }
    private void PreviewDocument_Click(object s, RoutedEventArgs e)
    {
        var item=SelectedDocument(); if (item==null) { HintText.Text="プレビューする資料を一覧から選んでください。"; return; }
        // UseShellExecute opens the file in the application associated with its type; any failure
        // only sets the hint text.
        try { Process.Start(new ProcessStartInfo(item.Path){UseShellExecute=true}); }
        catch (Exception ex) { HintText.Text="資料を開けませんでした："+ex.Message; }
    }
    private void PrintSelected_Click(object s, RoutedEventArgs e) => OutputSelectedDocument(false);
    private void SaveSelectedPdf_Click(object s, RoutedEventArgs e) => OutputSelectedDocument(true);
    private void OutputSelectedDocument(bool saveAsPdf)
    {
        // The print permission check comes before the selection check and applies to both printing
        // and PDF export.
        if (!Permission.EnsurePrintAllowed(this)) return;
        var item=SelectedDocument(); if (item==null) { HintText.Text=saveAsPdf?"PDFにする資料を一覧から選んでください。":"印刷する資料を一覧から選んでください。"; return; }
        if (saveAsPdf)
        {
            // Only PDF export goes through this check; with no checker a denied result is built
            // locally, and otherwise the async check is waited on synchronously on the UI thread.
            var checker = A00FileExportCheck.FromCurrentCommonLogin();
            var allowed = checker == null
                ? new A00FileExportCheck.Result(false, "共通ログインを確かめられないためPDFを保存していません。")
                : checker.CheckAsync("save-pdf", "pc", item.Name, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            if (!allowed.Allowed) { HintText.Text = allowed.Message; return; }
        }
        var document = new System.Windows.Documents.FlowDocument
        {
            PagePadding = new System.Windows.Thickness(36)
        };
        // Binding ColumnWidth to the document's own PageWidth keeps the text in one column the
        // width of the page.
        document.SetBinding(System.Windows.Documents.FlowDocument.ColumnWidthProperty, new System.Windows.Data.Binding(nameof(System.Windows.Documents.FlowDocument.PageWidth)) { RelativeSource = System.Windows.Data.RelativeSource.Self });
        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("プロジェクト資料の印刷"))
        {
            FontSize = 18,
            FontWeight = System.Windows.FontWeights.Bold
        });
        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("プロジェクト：" + project.Name)));
        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("資料名：" + item.Name)));
        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"分類：{item.Folder}　更新：{item.Changed:yyyy-MM-dd HH:mm}　サイズ：{DocumentFiles.SizeText(item.Size)}")));
        // Source text, or a note explaining why there is none, is placed between the header lines
        // and the closing note.
        AppendPrintableSource(document, item);
        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("原本の内容は変更しません。原本を開くには［選択資料をプレビュー］を使います。")));
        var output = new WpfSchedulePrintOutputAdapter();
        // Print and ExportPdf receive the same document and the same title, made of the project
        // name, a full-width space and the item name.
        var result = saveAsPdf ? output.ExportPdf(this, document, project.Name + "　" + item.Name) : output.Print(this, document, project.Name + "　" + item.Name);
        HintText.Text = result.Message;
    }
    private static void AppendPrintableSource(System.Windows.Documents.FlowDocument destination, DocumentFiles.Item item)
    {
        var extension = Path.GetExtension(item.Path).ToLowerInvariant();
        // Only these eight text extensions, compared in lower case, have their content printed;
        // every other file gets an italic note naming its extension, or saying it has none.
        if (extension is not (".txt" or ".csv" or ".log" or ".xml" or ".yml" or ".md" or ".json" or ".yaml"))
        {
            destination.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("この形式（" + (extension.Length == 0 ? "拡張子なし" : extension) + "）の原本内容は、まだ印刷用に変換しません。資料票のみを出力します。")) { FontStyle = System.Windows.FontStyles.Italic });
            return;
        }
        try
        {
            string content;
            // The encoding is taken from a byte order mark when one is present; otherwise
            // StreamReader uses UTF-8.
            using (var reader = new StreamReader(item.Path, detectEncodingFromByteOrderMarks: true))
            {
                var characters = new char[200000];
                // At most 200,000 characters are read.
                var read = reader.ReadBlock(characters, 0, characters.Length);
                content = new string(characters, 0, read);
                // Peek returns -1 at end of file, so the note is added only when text remains. A
                // 250,000-character file prints its first 200,000 characters plus the note, while
                // a file of exactly 200,000 characters gets no note.
                if (reader.Peek() >= 0) content += $"{Environment.NewLine}{Environment.NewLine}（長い資料のため、先頭 {200000:N0} 文字までを出力します）";
            }
            destination.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("原本の内容"))
            {
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new System.Windows.Thickness(0, 14, 0, 6)
            });
            if (extension == ".md")
            {
                var markdown = SimpleMarkdown.ToFlowDocument(content);
                // ToList takes a snapshot because the loop changes markdown.Blocks, and each block
                // is removed from its temporary document first because a WPF block can belong to
                // only one document at a time.
                foreach (var block in markdown.Blocks.ToList())
                {
                    markdown.Blocks.Remove(block);
                    destination.Blocks.Add(block);
                }
            }
            else
            {
                destination.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(content))
                {
                    FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI")
                });
            }
        }
        catch (Exception ex)
        {
            // A read failure does not stop the output; the document sheet is still printed or
            // exported, with this note in place of the content.
            destination.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("原本の文字を読み込めなかったため、資料票のみを出力します：" + ex.Message)) { FontStyle = System.Windows.FontStyles.Italic });
        }
    }
    private void OpenFolder_Click(object s, RoutedEventArgs e)
    {
        // The folder is created if missing before the shell is asked to open it.
        var folder=ProjectDocumentsWorkspace.Load(dataFolder,project).ProjectFolder; try { Directory.CreateDirectory(folder); Process.Start(new ProcessStartInfo(folder){UseShellExecute=true}); }
        catch(Exception ex){HintText.Text="資料フォルダーを開けませんでした："+ex.Message;}
    }
    private void OpenTrash_Click(object s,RoutedEventArgs e)
    {
        try{
            // Without a common login the trash window is not opened.
            var source=App.User;if(source is null){HintText.Text="共通ログインを確認できないため、一時保存を開いていません。";return;}
            var actor=new ShareActor(source.Id,source.DisplayName,source.Role==LandeRia.UserRole.Admin,null);
            // The actor is rebuilt from the auth folder, so the admin and stopped flags reflect
            // the stored state, not only the in-memory login.
            var current=SharedFolderWindow.ReloadActorFrom(AltaRo.NwsPaths.AuthFolder).Invoke(actor);
            // The project is re-read by ProjectId from the data file, so the participant check and
            // the trash window use the stored project, not the copy held by this window.
            var latest=new ProgressDataService().Load(MainWindow.FindDataPath()).Projects.FirstOrDefault(p=>p.ProjectId==project.ProjectId);
            // Every condition must pass: admin now, reloaded actor present, admin and not stopped,
            // project found, actor a participant, CompanyMarkGuard.Check returning null and no
            // update hold seen; otherwise one shared message is shown.
            if(!Permission.IsAdminNow()||current is null||!current.IsAdmin||current.Stopped||latest is null||!SharedFolderService.IsParticipant(latest,current)||CompanyMarkGuard.Check(dataFolder, App.BrokerLogin?.CentralSession?.OrganizationCode)!=null || UpdateHoldWatch.HoldSeen)
            {
                HintText.Text="管理者と参加状態を確認できないため、一時保存を開いていません。ログインとProjectを確かめてください。";return;
            }
            new ProjectTrashWindow(dataFolder,latest,()=>MainWindow.CurrentPerson ?? "")
            {Owner=this}.ShowDialog();
            // Reload after the modal window closes picks up any documents restored from the trash.
            Reload();
        }
        catch(Exception ex) when(ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            HintText.Text="管理者と参加状態を確認できないため、一時保存を開いていません。ログインとProjectを確かめてください。";
        }
    }
    private void LinksList_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // Clearing the selection leaves the input fields and selectedLinkId as they were.
        if (LinksList.SelectedItem is ListBoxItem { Tag: ProjectImportantLink link })
        {
            selectedLinkId = link.LinkId; LinkNameInput.Text = link.DisplayName; LinkUrlInput.Text = link.Url;
        }
    }
    private void SaveLink_Click(object s, RoutedEventArgs e)
    {
        // On failure the exception text is shown and the inputs and selectedLinkId are kept for
        // correction.
        try { ProjectImportantLinkStore.Save(dataFolder, project, selectedLinkId, LinkNameInput.Text, LinkUrlInput.Text); selectedLinkId = Guid.Empty; LinkNameInput.Clear(); LinkUrlInput.Clear(); HintText.Text="URLを同じProjectへ保存しました。"; Reload(); }
        catch(Exception ex){ HintText.Text=ex.Message; }
    }
    private void OpenLink_Click(object s, RoutedEventArgs e)
    {
        if (LinksList.SelectedItem is not ListBoxItem{ Tag: ProjectImportantLink link }) { HintText.Text="開くURLを選んでください。"; return; }
        // The URL is shown for confirmation before it is handed to the shell.
        if (MessageBox.Show(this,"次のURLを開きます。\n"+link.Url,"URLを開く",MessageBoxButton.OKCancel,MessageBoxImage.Information)!=MessageBoxResult.OK) return;
        try { Process.Start(new ProcessStartInfo(link.Url){UseShellExecute=true}); } catch(Exception ex){HintText.Text="URLを開けませんでした："+ex.Message;}
    }
    private void DeleteLink_Click(object s, RoutedEventArgs e)
    {
        if (LinksList.SelectedItem is not ListBoxItem{ Tag: ProjectImportantLink link }) { HintText.Text="削除するURLを選んでください。"; return; }
        if (MessageBox.Show(this,"「"+link.DisplayName+"」を削除しますか。","URLを削除",MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK) return;
        // When the delete does not report Ok, the selection and inputs are left unchanged.
        var result=ProjectImportantLinkStore.Delete(dataFolder,project,link.LinkId); HintText.Text=result.Message; if (!result.Ok) return; selectedLinkId=Guid.Empty; LinkNameInput.Clear(); LinkUrlInput.Clear(); Reload();
    }
    private void PrintPreview_Click(object s, RoutedEventArgs e) => HintText.Text = SelectedDocument()==null ? "印刷する資料を一覧から選んでください。" : "印刷対象を確認しました："+SelectedDocument()!.Name;
    private void EditDocument_Click(object s, RoutedEventArgs e) => HintText.Text = SelectedDocument()==null ? "編集する資料を一覧から選んでください。" : SelectedDocument()!.Name+" は既定アプリで編集し、保存後にこの画面で再読込してください。";
    private void OpenAi_Click(object s, RoutedEventArgs e) => new ProjectAiChatWindow(project){Owner=this}.ShowDialog();
    private void AiChatSend_Click(object s, RoutedEventArgs e)
    {
        if (AiChatInput.Text.Trim().Length == 0) { AiChatResult.Text="相談内容を入力してください。"; return; }
        AiChatResult.Text="相談内容を保持しました。AI相談画面で、このProjectの権限済み資料だけを対象に確認します。";
    }
    /// <summary>
    /// Opens the AI window modally, passing the workspace input text and true as extra arguments.
    /// </summary>
    private void OpenAiWorkspace_Click(object s, RoutedEventArgs e) => new ProjectAiChatWindow(project,null,AiWorkspaceInput.Text,true){Owner=this}.ShowDialog();

    private void RegisterDocuments_Click(object s, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Title = "このプロジェクトへ登録する資料を選んでください", Filter = "すべてのファイル (*.*)|*.*", Multiselect = true };
        // Files are registered directly from this dialog; the pending selectedFiles list is
        // neither read nor changed.
        if (d.ShowDialog(this) != true) { HintText.Text="資料登録をキャンセルしました。既存資料は変更していません。"; return; }
        var result = ProjectDocumentsWorkspace.Add(dataFolder, project, d.FileNames);
        HintText.Text = result.Added > 0 ? $"資料を {result.Added} 件登録しました。" + (result.Reason.Length > 0 ? "　" + result.Reason : "") : "資料を登録できませんでした。" + result.Reason;
        Reload();
    }
    /// <summary>
    /// Details are filled only for a document row; when the selection is cleared, the previous text
    /// stays.
    /// </summary>
    private void DocumentsList_SelectionChanged(object s, SelectionChangedEventArgs e) { if(DocumentsList.SelectedItem is ListBoxItem{Tag:DocumentFiles.Item item}) SelectedDocumentText.Text=$"資料名: {item.Name}{Environment.NewLine}分類: {item.Folder}{Environment.NewLine}最終更新: {item.Changed:yyyy-MM-dd HH:mm}　サイズ: {DocumentFiles.SizeText(item.Size)}"; }
}
