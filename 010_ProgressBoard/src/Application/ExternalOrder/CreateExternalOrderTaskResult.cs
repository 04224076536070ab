/*
 * Holds the possible results of creating an external order task. The one success case carries the
 * task and order ids and versions, and each failure case carries a string code, so callers tell
 * outcomes apart by type.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// It has no members, so all result data lives in the derived records.
/// </summary>
public abstract record CreateExternalOrderTaskResult;

public sealed record CreateExternalOrderTaskReady(
    ResourceId TaskId,
    ResourceId OrderId,
    EntityVersion TaskVersion,
    EntityVersion OrderVersion) : CreateExternalOrderTaskResult;

public sealed record CreateExternalOrderTaskDenied(string Code) : CreateExternalOrderTaskResult;

public sealed record CreateExternalOrderTaskInvalid(string Code) : CreateExternalOrderTaskResult;

public sealed record CreateExternalOrderTaskConflict(string Code) : CreateExternalOrderTaskResult;

public sealed record CreateExternalOrderTaskUnavailable(string Code) : CreateExternalOrderTaskResult;

/// <summary>
/// This is the only failure that also carries an OperationId with its code.
/// </summary>
public sealed record CreateExternalOrderTaskOutcomeUnknown(
    string Code,
    OperationId OperationId) : CreateExternalOrderTaskResult;

public sealed record CreateExternalOrderTaskCancelled(string Code) : CreateExternalOrderTaskResult;
