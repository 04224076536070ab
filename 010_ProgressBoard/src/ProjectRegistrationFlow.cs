/*
 * Builds the values that carry a project from the registration screen to its cover or basic-info
 * screen. Both assigning a kind and building a route first require a persisted identity: non-empty
 * project and basic-info IDs, with the basic info pointing back to the same project. The route
 * builders also need a non-blank kind, and RequiresBasicInfoRecovery flags loaded projects that
 * fail either check. Kind assignment works on a JSON copy, so the caller's instance is not
 * modified.
 */
using System.Text.Json;

namespace ProgressBoard;

/// <summary>
/// 入力直後の状態を保ったまま、登録編集画面の表紙確認と基本情報操作へ接続する値を作る。
/// 保存本体、重複判定、台帳書き込みは既存の導線に任せる。
/// </summary>
public static class ProjectRegistrationFlow
{
    public const string RegistrationScreen = "プロジェクトの登録・編集";
    public const string CoverScreen = "プロジェクト表紙";
    public const string BasicInfoScreen = "プロジェクト基本情報";

    public static string ExplainMissingKind() => "プロジェクト基本情報で属性を選択してください。";

    /// <summary>
    /// サーバーへ渡す直前のプロジェクトに属性を適用する。
    /// 元の一覧に登録されているプロジェクト属性名だけを許可し、自由入力の属性は採用しない。
    /// </summary>
    public static bool TryApplyRequiredKind(ProjectData project, string selectedKind, out ProjectData configured)
    {
        configured = null;
        // Null or whitespace-only selections become empty and are rejected.
        var requested = (selectedKind ?? "").Trim();
        if (!HasPersistedIdentity(project) || requested.Length == 0)
            return false;

        var kind = ProjectKind.Current.Find(requested);
        // The name must be found in the registered kind list and marked in use; unknown or unused
        // kinds are refused.
        if (kind is not { InUse: true })
            return false;

        // Round-tripping through JSON yields a separate instance, so the caller's project keeps
        // its old kind if the result is discarded.
        configured = JsonSerializer.Deserialize<ProjectData>(JsonSerializer.Serialize(project));
        if (configured == null) return false;
        // The trimmed input is stored, so " Design " is saved as "Design".
        configured.Kind = requested;
        return true;
    }

    /// <summary>
    /// サーバー側のみでプロジェクト原本と台帳の保存が正常終了した後の完了印。
    /// 表紙は、この印と同じ保存済みプロジェクトからしか開かない。
    /// </summary>
    public static bool TryCreateCoverRouteAfterAtomicSave(ProjectData project, out ProjectCoverRoute route)
    {
        route = null;
        if (!HasPersistedIdentity(project) || string.IsNullOrWhiteSpace(project.Kind))
            return false;

        route = new ProjectCoverRoute(project, project.ProjectId, RegistrationScreen, CoverScreen);
        return true;
    }

    public static bool TryCreateBasicInfoRouteAfterAtomicSave(
        ProjectData project,
        out ProjectBasicInfoRoute route)
    {
        route = null;
        // BasicInfo is known to be non-null past this check, because HasPersistedIdentity tested
        // it.
        if (!HasPersistedIdentity(project) || string.IsNullOrWhiteSpace(project.Kind))
            return false;

        route = new ProjectBasicInfoRoute(
            project,
            project.ProjectId,
            project.BasicInfo.BasicInfoId,
            RegistrationScreen,
            BasicInfoScreen);
        return true;
    }

    /// <summary>
    /// A null project returns false, so callers must handle null separately from recovery.
    /// </summary>
    public static bool RequiresBasicInfoRecovery(ProjectData project) =>
        project != null && (!HasPersistedIdentity(project) || string.IsNullOrWhiteSpace(project.Kind));

    public static string ExplainBasicInfoRecovery() =>
        "このプロジェクトは旧データのため、日程を入力する前にプロジェクト基本情報を確認して保存してください。";

    /// <summary>表紙の最上段に出すプロジェクト名。報告本文と同じ英数字専用化は行わない。</summary>
    public static string ProjectCoverTitle(string projectName)
    {
        // Blank names fall back to a generic label; "  Alpha " gives "Alpha｜プロジェクト表紙".
        var name = string.IsNullOrWhiteSpace(projectName) ? "プロジェクト" : projectName.Trim();
        return $"{name}｜プロジェクト表紙";
    }

    /// <summary>表紙確認用の選択を安定して再現する。既定の状態の記録だけからは誰も復元しない。</summary>
    public static ProjectData FindPreviewTarget(
        IEnumerable<ProjectData> projects,
        string requestedName)
    {
        if (projects == null)
            return null;

        var loaded = projects.Where(project => project != null).ToArray();
        // Names are tried in order: the requested name, then two fixed fallbacks. Blanks are
        // dropped and duplicates removed, so a request equal to a fallback is tried only once.
        foreach (var name in new[] { requestedName ?? "", "基本情報画面確認用", "大項目選択画面確認" }
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal))
        {
            // Matching is ordinal and case-sensitive after trimming both sides, and the first
            // project in input order wins.
            var project = loaded.FirstOrDefault(item =>
                string.Equals(item.Name?.Trim(), name.Trim(), StringComparison.Ordinal));
            if (project != null)
                return project;
        }
        return null;
    }

    /// <summary>
    /// Both IDs must be non-empty, and the basic info's project ID must equal the project's own ID.
    /// </summary>
    private static bool HasPersistedIdentity(ProjectData project) =>
        project != null
        && project.ProjectId != Guid.Empty
        && project.BasicInfo != null
        && project.BasicInfo.BasicInfoId != Guid.Empty
        && project.BasicInfo.ProjectId == project.ProjectId;
}

public sealed record ProjectCoverRoute(
    ProjectData Project,
    Guid ProjectId,
    string FromScreen,
    string ToScreen);

public sealed record ProjectBasicInfoRoute(
    ProjectData Project,
    Guid ProjectId,
    Guid BasicInfoId,
    string FromScreen,
    string ToScreen);
