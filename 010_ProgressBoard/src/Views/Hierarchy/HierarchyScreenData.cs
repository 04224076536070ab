/*
 * Reads project details and file name lists for the hierarchy screen. The data folder is the
 * directory of MainWindow.FindDataPath(), or "." when that has none. Each method catches a fixed
 * set of read and parse exceptions and falls back to blanks or an empty list, so the screen can
 * still render. Other exception types still propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProgressBoard;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>階層可視化画面用の値取得を提供する。</summary>
public static class HierarchyScreenData
{
    public static HierarchyProjectInfo ProjectInfo(ProjectData project)
    {
        // Customer name and phone stay empty when the project has no partner code, the partner is
        // not found, or the ledger cannot be read.
        string name = "", phone = "";
        try { if (!string.IsNullOrWhiteSpace(project.PartnerCode)) { var p = PartnerMaster.Load(PartnerMaster.台帳の場所(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".")).Find(project.PartnerCode); name = p?.DisplayName ?? ""; phone = p?.Phone ?? ""; } }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        // Arguments follow the record's order: Attribute takes Kind, and EndDate takes
        // EffectiveEndDate.
        return new(project.Name, project.Kind, project.Creator, project.EffectiveEndDate, name, project.ContactName, phone, project.Importance);
    }

    /// <summary>
    /// Returns the names of the files attached to a single task of the project.
    /// </summary>
    public static IReadOnlyList<string> Files(ProjectData project, Guid taskId)
    {
        try { return TaskImportantFiles.ListFiles(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".", project, taskId).Select(x => x.Name).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or ArgumentException) { return Array.Empty<string>(); }
    }

    /// <summary>プロジェクトの資料のファイル名（読めないときは空）。</summary>
    public static IReadOnlyList<string> Files(ProjectData project)
    {
        try { return DocumentFiles.List(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".", project).Select(x => x.Name).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { return Array.Empty<string>(); }
    }
}

/// <summary>
/// Flat header values for one project: customer name and phone come from the partner ledger, while
/// the contact comes from the project itself.
/// </summary>
public sealed record HierarchyProjectInfo(string Name, string Attribute, string Creator, string EndDate, string CustomerName, string CustomerContact, string CustomerPhone, string Importance);
