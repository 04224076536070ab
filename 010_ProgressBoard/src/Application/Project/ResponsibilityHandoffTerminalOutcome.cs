/*
 * Result records for a responsibility handoff operation, each deriving from
 * ResponsibilityHandoffResult; two carry the handoff's ResourceId and EntityVersion, and the rest
 * carry a string Code.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

public sealed record ResponsibilityHandoffProposed(
    ResourceId HandoffId,
    EntityVersion Version) : ResponsibilityHandoffResult;

/// <summary>
/// Carries the same fields as the proposed result plus a ProjectResponsibilityHandoffState.
/// </summary>
public sealed record ResponsibilityHandoffResolved(
    ResourceId HandoffId,
    EntityVersion Version,
    ProjectResponsibilityHandoffState State) : ResponsibilityHandoffResult;

public sealed record ResponsibilityHandoffDenied(
    string Code) : ResponsibilityHandoffResult;

public sealed record ResponsibilityHandoffInvalid(
    string Code) : ResponsibilityHandoffResult;

public sealed record ResponsibilityHandoffConflict(
    string Code) : ResponsibilityHandoffResult;

public sealed record ResponsibilityHandoffUnavailable(
    string Code) : ResponsibilityHandoffResult;

/// <summary>
/// This is the only code result that also carries an OperationId.
/// </summary>
public sealed record ResponsibilityHandoffOutcomeUnknown(
    string Code,
    OperationId OperationId) : ResponsibilityHandoffResult;

public sealed record ResponsibilityHandoffCancelled(
    string Code) : ResponsibilityHandoffResult;
