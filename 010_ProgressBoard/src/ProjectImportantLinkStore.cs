// A project's own link is the same record as a task's link, kept in the same ledger (links.json).
global using ProjectImportantLink = ProgressBoard.TaskImportantLink;

namespace ProgressBoard;

/// <summary>
/// プロジェクトそのものの表示名付きURL。タスクの URL と同じ台帳を、タスクIDの代わりに Guid.Empty の場所
/// （プロジェクトのフォルダー/Tasks/00000000-…/重要ファイル/links.json）に置く。
/// </summary>
public static class ProjectImportantLinkStore
{
    public static IReadOnlyList<ProjectImportantLink> Load(string dataFolder, ProjectData project)
        => TaskImportantFiles.LoadLinks(dataFolder, project, Guid.Empty);

    public static void Save(string dataFolder, ProjectData project, Guid linkId, string displayName, string url)
        => TaskImportantFiles.SaveLink(dataFolder, project, Guid.Empty, linkId, displayName, url);

    public static ProjectTrash.MoveResult Delete(string dataFolder, ProjectData project, Guid linkId)
        => TaskImportantFiles.DeleteLink(dataFolder, project, Guid.Empty, linkId);
}
