using System.IO;
using System.Text.Json;

namespace ProgressBoard;

/// <summary>
/// タスクの重要ファイル（プロジェクトのフォルダー/Tasks/タスクID/重要ファイル）と、そのリンクの台帳（links.json）。
/// </summary>
public static class TaskImportantFiles
{
    public const string FolderName = "重要ファイル";
    public const string LinkFile = "links.json";

    public static string Folder(string dataFolder, ProjectData project, Guid taskId, bool create = false)
    {
        var folder = Path.Combine(ProjectFolder.PathFor(dataFolder, project), "Tasks", taskId.ToString("D"), FolderName);
        if (create) Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>アプリが書くリンクの台帳か（重要ファイルのフォルダーの links.json で、リンクとして読める物）。</summary>
    public static bool IsLinkLedger(string path)
    {
        if (!string.Equals(Path.GetFileName(path), LinkFile, StringComparison.Ordinal)
            || !string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), FolderName, StringComparison.Ordinal)) return false;
        try { return JsonSerializer.Deserialize<List<TaskImportantLink>>(File.ReadAllText(path)) != null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    public static IReadOnlyList<TaskImportantFile> ListFiles(string dataFolder, ProjectData project, Guid taskId)
    {
        var folder = Folder(dataFolder, project, taskId);
        if (!Directory.Exists(folder)) return Array.Empty<TaskImportantFile>();
        return Directory.EnumerateFiles(folder)
            .Where(f => Path.GetFileName(f) is not (LinkFile + ".tmp") && !(Path.GetFileName(f) == LinkFile && IsLinkLedger(f)))
            .Select(f => new FileInfo(f))
            .Select(f => new TaskImportantFile(f.Name, f.FullName, f.Length, f.LastWriteTime))
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>重要ファイルを一時保存へ移す（一時保存から戻せる）。確かめ方は DocumentFiles.Delete と同じ。</summary>
    public static ProjectTrash.MoveResult TryDeleteFile(string dataFolder, ProjectData project, Guid taskId, string name,
        string person, DateTime now, string taskName)
        => SignedIn(dataFolder, out var actor) is { } refused
            ? new ProjectTrash.MoveResult(false, refused, null)
            : TryDeleteFileWithAuthority(dataFolder, project, taskId, name, actor, now, taskName, Reload(project), ReloadActor(), WritesHeld);

    private static ProjectTrash.MoveResult DeleteFileCore(string dataFolder, ProjectData project, Guid taskId, string name,
        string person, DateTime now, string taskName)
    {
        var path = Path.Combine(Folder(dataFolder, project, taskId), Path.GetFileName(name));
        if (Path.GetFileName(name) == LinkFile) return new ProjectTrash.MoveResult(false, "「" + name + "」が見つかりません。", null);
        return ProjectTrash.TryMove(dataFolder, project, path, "重要ファイル", taskId, person, person, now, false,
            description: "「" + taskName + "」の重要ファイル");
    }

    public static IReadOnlyList<TaskImportantLink> LoadLinks(string dataFolder, ProjectData project, Guid taskId)
    {
        var path = Path.Combine(Folder(dataFolder, project, taskId), LinkFile);
        if (!File.Exists(path)) return Array.Empty<TaskImportantLink>();
        return JsonSerializer.Deserialize<List<TaskImportantLink>>(File.ReadAllText(path)) ?? new List<TaskImportantLink>();
    }

    /// <summary>URL を登録する。linkId が空でなければ、その URL を直す。確かめ方は DocumentFiles.Add と同じ。</summary>
    public static void SaveLink(string dataFolder, ProjectData project, Guid taskId, Guid linkId, string displayName, string url)
    {
        if (SignedIn(dataFolder, out var actor) is { } refused) throw new InvalidOperationException(refused);
        SaveLinkWithAuthority(dataFolder, project, taskId, linkId, displayName, url, actor, Reload(project), ReloadActor(), WritesHeld);
    }

    private static void SaveLinkCore(string dataFolder, ProjectData project, Guid taskId, Guid linkId, string displayName, string url)
    {
        url = (url ?? "").Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("http または https で始まるURLを入れてください。");
        var name = string.IsNullOrWhiteSpace(displayName) ? url : displayName.Trim();
        var links = LoadLinks(dataFolder, project, taskId).ToList();
        var at = links.FindIndex(x => x.LinkId == linkId);
        if (linkId != Guid.Empty && at < 0) throw new InvalidOperationException("直すURLが見つかりません。読み直してください。");
        var link = new TaskImportantLink(linkId == Guid.Empty ? Guid.NewGuid() : linkId, project.ProjectId, taskId, name, url);
        if (at < 0) links.Add(link); else links[at] = link with { RegisteredByUserId = links[at].RegisteredByUserId };
        WriteLinks(dataFolder, project, taskId, links);
    }

    /// <summary>URL を台帳から外し、その控えを一時保存へ移す。確かめ方は DocumentFiles.Delete と同じ。</summary>
    public static ProjectTrash.MoveResult DeleteLink(string dataFolder, ProjectData project, Guid taskId, Guid linkId)
        => SignedIn(dataFolder, out var actor) is { } refused
            ? new ProjectTrash.MoveResult(false, refused, null)
            : DeleteLinkWithAuthority(dataFolder, project, taskId, linkId, actor, Reload(project), ReloadActor(), WritesHeld);

    private static ProjectTrash.MoveResult DeleteLinkCore(string dataFolder, ProjectData project, Guid taskId, Guid linkId)
    {
        var links = LoadLinks(dataFolder, project, taskId).ToList();
        var link = links.FirstOrDefault(x => x.LinkId == linkId);
        if (link is null) return new ProjectTrash.MoveResult(false, "そのURLが見つかりません。読み直してください。", null);
        var copy = Path.Combine(Path.GetTempPath(), linkId.ToString("N"), DocumentFilesSafe(link.DisplayName) + ".url.json");
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        File.WriteAllText(copy, JsonSerializer.Serialize(link));
        var moved = ProjectTrash.TryMove(dataFolder, project, copy, "重要ファイルのURL", taskId, "", "", DateTime.Now, false,
            description: link.Url, displayName: link.DisplayName);
        if (!moved.Ok) return moved;
        links.Remove(link);
        WriteLinks(dataFolder, project, taskId, links);
        return moved;
    }

    private static string DocumentFilesSafe(string name)
        => new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    private static void WriteLinks(string dataFolder, ProjectData project, Guid taskId, List<TaskImportantLink> links)
    {
        var path = Path.Combine(Folder(dataFolder, project, taskId, true), LinkFile);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(links));
        File.Move(path + ".tmp", path, true);
    }
    /// <summary>
    /// ファイルを重要ファイルのフォルダーへ写す（同じ名前があれば「名前 (2)」のように付け直す）。
    /// 確かめ方は DocumentFiles.Add と同じ（共通ログイン・会社の刻印・参加・更新停止）。
    /// </summary>
    public static DocumentFiles.AddResult AddFiles(string dataFolder, ProjectData project, Guid taskId, IEnumerable<string> paths)
        => SignedIn(dataFolder, out var actor) is { } refused
            ? new DocumentFiles.AddResult(0, refused)
            : AddFilesWithAuthority(dataFolder, project, taskId, paths, actor, Reload(project), ReloadActor(), WritesHeld);

    private static DocumentFiles.AddResult AddFilesCore(string dataFolder, ProjectData project, Guid taskId, IEnumerable<string> paths)
    {
        var added = 0;
        var problems = new List<string>();
        foreach (var file in paths ?? Array.Empty<string>())
        {
            var shown = Path.GetFileName(file);
            try
            {
                if (!File.Exists(file)) { problems.Add(shown + " はファイルではないか、見つかりません。"); continue; }
                if (Application.Share.SharedFolderService.IsBlockedType(file)) { problems.Add(shown + " は安全のため取り込めない形式です。"); continue; }
                var folder = Folder(dataFolder, project, taskId, true);
                var name = DocumentFiles.SafeFileName(shown);
                var target = Path.Combine(folder, name);
                // The link ledger's name is never given to a file, so the ledger can't be overwritten.
                for (var n = 2; File.Exists(target) || Path.GetFileName(target) == LinkFile; n++)
                    target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
                File.Copy(file, target, false);
                added++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                problems.Add(shown + "：" + e.Message);
            }
        }
        if (added == 0 && problems.Count == 0) problems.Add("ファイルが選ばれていません。");
        return new DocumentFiles.AddResult(added, string.Join("\u3000", problems));
    }

    // The program's forms above check as DocumentFiles.Add and Delete do: a signed-in user and the
    // company mark, then the ...WithAuthority form with the project re-read from data.json, the actor
    // re-read from the common login and the update hold.
    private static string? SignedIn(string dataFolder, out Application.Share.ShareActor actor)
    {
        actor = null!;
        var user = App.User;
        if (user == null) return "共通ログインを確認できないため、資料は変更していません。";
        if (CompanyMarkGuard.Check(dataFolder, App.BrokerLogin?.CentralSession?.OrganizationCode) is { } blocked) return blocked;
        actor = new Application.Share.ShareActor(user.Id, user.DisplayName, user.Role == LandeRia.UserRole.Admin, null, false);
        return null;
    }

    private static Func<ProjectData> Reload(ProjectData project) => () => new ProgressDataService().Load(MainWindow.FindDataPath()).Projects
        .FirstOrDefault(p => p.ProjectId == project.ProjectId)!;

    private static Func<Application.Share.ShareActor, Application.Share.ShareActor> ReloadActor()
        => Views.Share.SharedFolderWindow.ReloadActorFrom(AltaRo.NwsPaths.AuthFolder)!;

    private static bool WritesHeld() => Application.UpdateHoldWatch.HoldSeen;

    // The ...WithAuthority forms re-read the project and the actor (DocumentFiles.TryCurrent) and act
    // on the re-read project only when the actor still takes part and writes are not held.

    internal static IReadOnlyList<TaskImportantFile> ListFilesWithAuthority(string dataFolder, ProjectData project, Guid taskId,
        Application.Share.ShareActor actor, Func<ProjectData> reloadProject,
        Func<Application.Share.ShareActor, Application.Share.ShareActor> reloadActor)
        => ListFiles(dataFolder, Current(project, actor, reloadProject, reloadActor, () => false), taskId);

    internal static IReadOnlyList<TaskImportantLink> LoadLinksWithAuthority(string dataFolder, ProjectData project, Guid taskId,
        Application.Share.ShareActor actor, Func<ProjectData> reloadProject,
        Func<Application.Share.ShareActor, Application.Share.ShareActor> reloadActor)
        => LoadLinks(dataFolder, Current(project, actor, reloadProject, reloadActor, () => false), taskId);

    internal static DocumentFiles.AddResult AddFilesWithAuthority(string dataFolder, ProjectData project, Guid taskId,
        IEnumerable<string> paths, Application.Share.ShareActor actor, Func<ProjectData> reloadProject,
        Func<Application.Share.ShareActor, Application.Share.ShareActor> reloadActor, Func<bool> writesHeld)
        => DocumentFiles.TryCurrent(project, actor, reloadProject, reloadActor, writesHeld, out var current, out _, out var reason)
            ? AddFilesCore(dataFolder, current, taskId, paths)
            : new DocumentFiles.AddResult(0, reason);

    internal static ProjectTrash.MoveResult TryDeleteFileWithAuthority(string dataFolder, ProjectData project, Guid taskId,
        string name, Application.Share.ShareActor actor, DateTime now, string taskName, Func<ProjectData> reloadProject,
        Func<Application.Share.ShareActor, Application.Share.ShareActor> reloadActor, Func<bool> writesHeld)
        => DocumentFiles.TryCurrent(project, actor, reloadProject, reloadActor, writesHeld, out var current, out var fresh, out var reason)
            ? DeleteFileCore(dataFolder, current, taskId, name, fresh.DisplayName, now, taskName)
            : new ProjectTrash.MoveResult(false, reason, null);

    internal static void SaveLinkWithAuthority(string dataFolder, ProjectData project, Guid taskId, Guid linkId,
        string displayName, string url, Application.Share.ShareActor actor, Func<ProjectData> reloadProject,
        Func<Application.Share.ShareActor, Application.Share.ShareActor> reloadActor, Func<bool> writesHeld)
        => SaveLinkCore(dataFolder, Current(project, actor, reloadProject, reloadActor, writesHeld), taskId, linkId, displayName, url);

    internal static ProjectTrash.MoveResult DeleteLinkWithAuthority(string dataFolder, ProjectData project, Guid taskId,
        Guid linkId, Application.Share.ShareActor actor, Func<ProjectData> reloadProject,
        Func<Application.Share.ShareActor, Application.Share.ShareActor> reloadActor, Func<bool> writesHeld)
        => DocumentFiles.TryCurrent(project, actor, reloadProject, reloadActor, writesHeld, out var current, out _, out var reason)
            ? DeleteLinkCore(dataFolder, current, taskId, linkId)
            : new ProjectTrash.MoveResult(false, reason, null);

    private static ProjectData Current(ProjectData project, Application.Share.ShareActor actor, Func<ProjectData> reloadProject,
        Func<Application.Share.ShareActor, Application.Share.ShareActor> reloadActor, Func<bool> writesHeld)
        => DocumentFiles.TryCurrent(project, actor, reloadProject, reloadActor, writesHeld, out var current, out _, out var reason)
            ? current
            : throw new InvalidOperationException(reason);
}
