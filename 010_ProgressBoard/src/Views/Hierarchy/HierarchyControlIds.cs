/*
 * Bundles the string identifiers for a hierarchy view's controls into one immutable value.
 */
namespace ProgressBoard.Views.Hierarchy;

/// <summary>
/// Every parameter is optional, so callers name only the ids they set. Being a record, two
/// instances are equal when all ids match.
/// </summary>
public sealed record HierarchyControlIds(
    string ProjectLink = "",
    string NameLink = "",
    string ExplorerToggle = "",
    string CurrentInfo = "",
    string NameInput = "",
    string ResponsibleInput = "",
    string ParticipantsInput = "",
    string OverviewInput = "",
    string DueInput = "",
    string CreateChild = "",
    string ChildOpen = "",
    string Documents = "",
    string FileRegister = "",
    string Schedule = "",
    string ScheduleInput = "",
    string Close = "",
    string Save = "",
    string AiExpand = "",
    string AiInput = "",
    string AiSend = "",
    string AiWorkspaceInputAlias = "",
    string AiWorkspaceOpen = "",
    string Members = "");
