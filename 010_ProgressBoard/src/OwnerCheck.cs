using System.Collections.Generic;
using System.Linq;

namespace ProgressBoard;

/// <summary>
/// 担当の決まっていない工程を数える。
/// </summary>
public static class OwnerCheck
{
    /// <summary>有効な工程のうち、担当が空のものの一覧。</summary>
    public static IReadOnlyList<string> MissingOwners(ProjectData project, ProgressStepSettings settings) =>
        project.StepIdsOrDefault(settings.ActiveSteps.Select(x => x.Id).ToList())
            .Where(id => string.IsNullOrWhiteSpace(project.OwnerOf(id)))
            .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>全プロジェクトで担当の空いている工程の合計数。</summary>
    public static int MissingOwnerCount(BoardData data, ProgressStepSettings settings) =>
        (data.Projects ?? new()).Sum(project => MissingOwners(project, settings).Count);
}
