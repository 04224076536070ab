/*
 * Defines the outcomes a task-creation request can end in, plus a receipt of a store write: its
 * outcome, the identifiers involved, the middle entity's version before and after, and row counts
 * per affected table.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Tasks;

/// <summary>
/// Callers can pattern-match on the derived records: the ready case carries the new task's id and
/// version, and the other cases shown carry only a code string.
/// </summary>
public abstract record CreateTaskResult;
public sealed record CreateTaskReady(ResourceId TaskId, EntityVersion Version) : CreateTaskResult;
public sealed record CreateTaskRequiresExternalOrderFlow(string Code) : CreateTaskResult;
public sealed record CreateTaskDenied(string Code) : CreateTaskResult;
public sealed record CreateTaskInvalid(string Code) : CreateTaskResult;

public sealed record CreateTaskStoreReceipt(
    CreateTaskStoreOutcome Outcome,
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId MajorId,
    ResourceId MiddleId,
    ResourceId TaskId,
    EntityVersion PreviousMiddleVersion,
    EntityVersion NewMiddleVersion,
    EntityVersion TaskVersion,
    OperationId OperationId,
    string IntentFingerprint,
    int TaskRows,
    int AssignmentRows,
    int TaskEvents,
    int MiddleUpdateRows,
    int ExternalOrderRows,
    int AclRows,
    int CalendarRows,
    int AiDecisionRows);
