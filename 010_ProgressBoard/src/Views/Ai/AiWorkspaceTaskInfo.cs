/*
 * Holds the task that the AI workspace is working on, for display and for the LLM prompt.
 * ForProject builds one from a project's data, and ToPromptText turns the fields into a short
 * labelled text block. FolderKey and IsProjectLevel read only Selection's kind and stable id,
 * which decide the session folder and whether the target sits at project level.
 */
namespace ProgressBoard.Views.Ai;

/// <summary>AI ワークスペースに表示・プロンプトへ渡す「いま作業しているタスク」情報。</summary>
/// <param name="ResponsibleLabel">担当欄のラベル（プロジェクトは「作成者」、WBS タスクは「責任者」）。</param>
public sealed record AiWorkspaceTaskInfo(
    string Level,
    string Name,
    string Route,
    string Responsible,
    string DueDate,
    int ProgressPercent,
    string Overview,
    IReadOnlyList<string> IdLines,
    ProjectExplorerSelection Selection,
    string ResponsibleLabel = "責任者")
{
    /// <summary>
    /// Missing creator, end date or summary become empty strings, so the prompt shows them as
    /// unset. The responsibility label is changed to the creator label.
    /// </summary>
    public static AiWorkspaceTaskInfo ForProject(ProjectData project, int progressPercent) => new(
        "プロジェクト",
        project.Name,
        "プロジェクトの基本情報",
        project.Creator ?? "",
        project.EffectiveEndDate ?? "",
        progressPercent,
        project.BasicInfo?.Summary ?? "",
        new[] { $"ProjectId: {project.ProjectId:D}" },
        ProjectExplorerSelection.Project(project.ProjectId),
        "作成者");

    /// <summary>この関連先を割り当てるセッションフォルダキー。</summary>
    public string FolderKey => Selection is null
        ? "その他"
        : $"{Selection.Kind switch { ProjectExplorerNodeKind.Major => "Lタスク", ProjectExplorerNodeKind.Middle => "Mタスク", ProjectExplorerNodeKind.SmallTask => "Sタスク", _ => "プロジェクト" }}_{Selection.StableId:N}";

    /// <summary>プロジェクト直下（Selection 無し／Project／Major）の関連先。</summary>
    public bool IsProjectLevel => Selection is null || Selection.Kind is ProjectExplorerNodeKind.Project or ProjectExplorerNodeKind.Major;

    /// <summary>LLM へ渡す「関連先」ブロック。</summary>
    public string ToPromptText()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"【関連先】{Level} {Name}（{Route}）");
        // Blank or whitespace-only values print as 未設定, while other values print untrimmed. Fields
        // are separated by ideographic spaces (U+3000).
        sb.AppendLine($"【{ResponsibleLabel}】{(Responsible.Trim().Length == 0 ? "未設定" : Responsible)}\u3000【終了期日】{(DueDate.Trim().Length == 0 ? "未設定" : DueDate)}\u3000【進み】{ProgressPercent}%");
        // The overview line is left out when the overview is blank, so " " gives only two lines.
        if (Overview.Trim().Length > 0)
        {
            sb.AppendLine($"【{Level}の概要】{Overview.Trim()}");
        }

        // AppendLine ends every line with Environment.NewLine, so the block itself ends with a
        // newline.
        return sb.ToString();
    }
}
