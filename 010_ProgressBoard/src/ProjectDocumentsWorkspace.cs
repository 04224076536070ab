/*
 * Loads a project's document list only after a chain of checks, and passes added files on to
 * DocumentFiles. Load requires a saved project id, a logged-in user and a passing CompanyMarkGuard
 * check. It then gives LoadWithAuthority callbacks that re-read the project and actor.
 * LoadAuthorized builds the state from the re-read project.
 */
using LandeRia;
using ProgressBoard.Application.Share;
using ProgressBoard.Views.Share;
using AltaRo;
using LandeRia.Storage;

namespace ProgressBoard;

public sealed record ProjectDocumentsWorkspaceState(Guid ProjectId, string ProjectFolder,
    IReadOnlyList<DocumentFiles.Item> Items);

public static class ProjectDocumentsWorkspace
{
    public static ProjectDocumentsWorkspaceState Load(string dataFolder, ProjectData project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // An empty id marks a project that was never saved, so it is rejected before any lookup.
        if (project.ProjectId==Guid.Empty) throw new ArgumentException("保存済みProjectIdが必要です。",nameof(project));
        var user=App.User;
        if(user is null) throw new InvalidOperationException("共通ログインを確認できないため、資料を表示していません。");
        // A non-null result is an error message, which stops loading.
        var mark=CompanyMarkGuard.Check(dataFolder,App.BrokerLogin?.CentralSession?.OrganizationCode);
        if(mark is not null) throw new InvalidOperationException(mark);
        var actor=new ShareActor(user.Id,user.DisplayName,user.Role==UserRole.Admin,App.BrokerLogin?.CentralSession?.OrganizationCode??"");
        return LoadWithAuthority(dataFolder,project,actor,
            ()=>new ProgressDataService().Load(MainWindow.FindDataPath()).Projects.FirstOrDefault(p=>p.ProjectId==project.ProjectId),
            SharedFolderWindow.ReloadActorFrom(NwsPaths.AuthFolder));
    }

    internal static ProjectDocumentsWorkspaceState LoadWithAuthority(string dataFolder,ProjectData project,
        ShareActor actor,Func<ProjectData?> reloadProject,Func<ShareActor,ShareActor> reloadActor)
    {
        ArgumentNullException.ThrowIfNull(project);
        if(project.ProjectId==Guid.Empty)throw new ArgumentException("保存済みProjectIdが必要です。",nameof(project));
        ProjectData? authoritative;
        ShareActor current;
        // A failure in either reload becomes one generic error.
        try{authoritative=reloadProject();current=reloadActor(actor);}
        catch(Exception){throw new InvalidOperationException("参加者と役割を確認できないため、資料を表示していません。");}
        // Both records must exist and the actor must not be stopped; then participation or admin
        // rights is enough, so an unlisted admin still passes.
        if(authoritative is null||current is null||current.Stopped||
           (!SharedFolderService.IsParticipant(authoritative,current)&&!current.IsAdmin))
            throw new InvalidOperationException("このプロジェクトの参加者でないため、資料を表示していません。");
        // Lists documents for the re-read project, not the one passed in.
        return LoadAuthorized(dataFolder,authoritative);
    }

    internal static ProjectDocumentsWorkspaceState LoadAuthorized(string dataFolder,ProjectData project)
        => new(project.ProjectId,ProjectFolder.PathFor(dataFolder,project),DocumentFiles.List(dataFolder,project));

    public static DocumentFiles.AddResult Add(string dataFolder, ProjectData project, IEnumerable<string> files)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (project.ProjectId == Guid.Empty) throw new ArgumentException("保存済みProjectIdが必要です。", nameof(project));
        // Only the project id is checked before delegating.
        return DocumentFiles.Add(dataFolder, project, files);
    }
}
