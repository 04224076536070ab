/*
 * Maps a project name to a test stage destination, but only in test-only preview mode and only
 * when the name starts exactly with the 【TEST-ONLY】 marker. In every other case it returns None.
 */
using System;

namespace ProgressBoard;

public static class ProjectTestStageNavigation
{
    public static ProjectTestStageDestination Resolve(bool isTestOnlyPreview, string? projectName)
    {
        if (!isTestOnlyPreview || string.IsNullOrWhiteSpace(projectName) || !projectName.StartsWith("【TEST-ONLY】", StringComparison.Ordinal)) return ProjectTestStageDestination.None;
        // The checks are ordinal and run in order, so the first match wins: a name containing both
        // 基本情報 and Lタスクまで resolves to BasicInfo.
        if (projectName.Contains("基本情報", StringComparison.Ordinal)) return ProjectTestStageDestination.BasicInfo;
        if (projectName.Contains("Lタスクまで", StringComparison.Ordinal)) return ProjectTestStageDestination.Major;
        if (projectName.Contains("Mタスクまで", StringComparison.Ordinal)) return ProjectTestStageDestination.Middle;
        if (projectName.Contains("Sタスク・横断確認", StringComparison.Ordinal)) return ProjectTestStageDestination.SmallTask;
        return ProjectTestStageDestination.None;
    }
}
