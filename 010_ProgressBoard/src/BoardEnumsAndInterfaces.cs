/*
 * Declares enums and small interfaces shared across the board: authorization and access outcome
 * codes, roles, navigation and menu targets, sort fields, quick replies and task notice kinds. It
 * also declares contracts for AI chat sending, calendar weather, actor context, project-owned
 * windows and task entries. None of it holds logic.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ProgressBoard;

/// <summary>
/// No member has an explicit value, so each takes its declaration index; Allowed is 0 and is
/// therefore what default(AuthorizationCheckOutcome) yields, as with the Allowed members of the
/// other code enums below.
/// </summary>
public enum AuthorizationCheckOutcome { Allowed, Denied, ReadFailureStarted, ReadFailure, ReadFailureWarning }

public enum ViewerRole
{
    管理者,
    メンバー,
    メンバー外
}

public enum HierarchyTaskLevel { L, M, S }

public interface IProjectAiChatSender
{
    /// <summary>
    /// Images may be omitted, in which case they arrive as null.
    /// </summary>
    Task<ProjectAiChatSendResult> SendAsync(ProjectData project, string question,
        CancellationToken cancellationToken, IReadOnlyList<ProjectAiImage>? images = null);
}

public enum AiPromptResolveCode { Allowed, TenantDenied, Disabled, ScreenDenied, CapabilityDenied }

public enum BoardRole { Admin, Reader, Installer }

public enum BusinessMasterKind { Attribute, Major, Middle, TaskRule, Minor }

public enum CalendarTarget { 専用, Google, TaskAndEvent, EventOnly }

public enum CompanyFileReferenceCode { Allowed, TenantDenied, NotLatest, NotEffective, Expired, VisibilityDenied }

public enum CompanyFileVisibility { Employees, ProjectMembers, Administrators }

public interface ICalendarWeatherProvider
{
    Task<CalendarWeatherResult> GetAsync(string region, CancellationToken cancellationToken);
}

public interface IExplorerActorContextProvider
{
    /// <summary>
    /// Try pattern: the result reports success, and C# requires implementers to assign both out
    /// values on every path.
    /// </summary>
    bool TryGetActorContext(out ExplorerActorContext actorContext, out string reasonCode);
}

public interface IProjectOwnedWindow
{
    Guid OwnedProjectId { get; }
}

/// <summary>
/// Name, Responsible and Participants are get-only, while State and the four lists have setters, so
/// callers can replace those lists whole; Participants can still be changed in place because it is
/// a List.
/// </summary>
public interface IProjectTaskEntry
{
    string Name { get; }
    string Responsible { get; }
    List<string> Participants { get; }
    ProjectTaskStateInfo State { get; set; }
    List<ProjectTaskLink> Links { get; set; }
    List<ProjectTaskMemo> Memos { get; set; }
    List<ProjectTaskChange> Changes { get; set; }
    List<ProjectChatMessage> Chat { get; set; }
}

/// <summary>
/// None is 0, the default value of this enum.
/// </summary>
public enum IxvoFenMenuChoice { None, ProjectManagement, Exit }

public enum IxvoFenMenuItem { ProjectManagement, ProjectMaster, Users, CommonAdmin, Exit }

public enum ProjectCollaborationCode { Allowed, TenantDenied, MembershipDenied, ManagerDenied, Invalid, Conflict }

public enum ProjectCollaborationKind { Bulletin, DailyReport, Evaluation, Issue }

public enum ProjectCollaborationStatus { Open, Submitted, Resolved }

public enum ProjectCoverAction { Documents, Tasks, Schedule, AiConsultation, Members }

public enum ProjectDueWindow { Any, ThisWeek, ThisMonth }

public enum ProjectExplorerNodeKind { Project, BasicInfo, Major, Middle, SmallTask, Documents, Category }

public enum ProjectExplorerRoute { ProjectCover, BasicInfo, Major, Middle, SmallTask, Documents }

public enum ProjectHierarchyAttention { Problem, Overdue, DueSoon, Normal, Complete }

public enum ProjectScheduleScopeType { Project, Major, Middle, SmallTask }

public enum ProjectSort { Priority, Importance, EndDate, OldestUpdate, Personal, Smart }

public enum ProjectSortField { Priority, Importance, EndDate, OpenTaskCount, Creator }

public enum ProjectTaskDisplayState { Normal, NotStarted, Problem, Completed, ForceCompleted }

public enum ProjectTestStageDestination { None, BasicInfo, Major, Middle, SmallTask }

public enum ProjectWorkspaceDestination { Documents, Tasks, Schedule, AiConsultation, Members }

/// <summary>
/// Twelve members numbered 0 to 11 in declaration order, so inserting or reordering members changes
/// their numeric values.
/// </summary>
public enum QuickReplyKind { 了解, 対応中, 今日やります, 明日やります, 今週中, 終わりました, 相談したい, 受けます, 迷っています, できません, 意味が分かりません, 受けません }

public enum TaskNoticeKind { 通常, 期限超過, プッシュ, 緊急, なし }
