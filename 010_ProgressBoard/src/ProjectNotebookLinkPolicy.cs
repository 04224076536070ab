namespace ProgressBoard;

/// <summary>
/// A project's NotebookLM note address: who may register it, who may open it, and which addresses
/// count as a note. Only an active employee may do either; the address is registered by the basic
/// info's creator or an administrator, and opened by the creator or a published member.
/// </summary>
public static class ProjectNotebookLinkPolicy
{
    private const string Host = "notebooklm.google.com";
    private const string PathPrefix = "/notebook/";

    public static bool CanEdit(ProjectData project, int actorUserId, bool activeActor, bool isAdmin) =>
        activeActor && actorUserId > 0 && (isAdmin || project.BasicInfo?.CreatorUserId == actorUserId);

    public static bool CanOpen(ProjectData project, int actorUserId, bool activeActor, bool useNotebookLm, out string reason)
    {
        reason = !useNotebookLm ? "NotebookLMの利用が会社で有効になっていません。会社の管理者に確認してください。"
            : !activeActor ? "社員として確認できないため、開けません。"
            : project.BasicInfo?.CanRead(actorUserId) != true ? "このプロジェクトのメンバーではないため、開けません。"
            : string.IsNullOrWhiteSpace(project.NotebookLmUrl) ? "このプロジェクトには、NotebookLMの住所がまだ登録されていません。"
            : "";
        return reason.Length == 0;
    }

    /// <summary>Writes the address (empty removes it) into the project; the list is only read to find the project.</summary>
    public static bool TryApply(IReadOnlyList<ProjectData> projects, ProjectData project, string? url, int actorUserId,
        bool activeActor, bool isAdmin, bool useNotebookLm, out string reason)
    {
        string value = (url ?? "").Trim();
        string notebookId = "";
        reason = !useNotebookLm ? "NotebookLMの利用が会社で有効になっていません。会社の管理者に確認してください。"
            : projects.All(p => p.ProjectId != project.ProjectId) ? "このプロジェクトを確認できないため、保存していません。"
            : !CanEdit(project, actorUserId, activeActor, isAdmin) ? "NotebookLMの住所を登録できるのは、基本情報の作成者と管理者だけです。"
            : value.Length > 0 && !TryNormalizeUrl(value, out value, out notebookId) ? "NotebookLMのノートの住所（https://notebooklm.google.com/notebook/...）を入れてください。"
            : "";
        if (reason.Length > 0) return false;
        project.NotebookLmUrl = value;
        project.NotebookLmNotebookId = notebookId;
        project.NotebookLmLinkedByUserId = value.Length > 0 ? actorUserId : 0;
        return true;
    }

    /// <summary>Accepts only https://notebooklm.google.com/notebook/&lt;id&gt;; the result drops the query and fragment.</summary>
    public static bool TryNormalizeUrl(string value, out string normalized, out string notebookId)
    {
        normalized = "";
        notebookId = "";
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase) || !uri.IsDefaultPort
            || !uri.AbsolutePath.StartsWith(PathPrefix, StringComparison.Ordinal))
            return false;
        string id = uri.AbsolutePath[PathPrefix.Length..].TrimEnd('/');
        if (id.Length == 0 || id.Contains('/')) return false;
        notebookId = id;
        normalized = "https://" + Host + PathPrefix + id;
        return true;
    }
}
