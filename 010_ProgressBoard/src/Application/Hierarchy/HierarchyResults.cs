/*
 * Represents the outcomes of a middle responsibility assignment operation as records. The success
 * record carries the assignment id, state and version, and each failure record carries a code.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Hierarchy;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// The base has no members, so outcomes are told apart only by their derived record type.
/// </summary>
public abstract record MiddleAssignmentResult;
public sealed record MiddleAssignmentReady(ResourceId AssignmentId, MiddleResponsibilityAssignmentState State, EntityVersion Version) : MiddleAssignmentResult;
public sealed record MiddleAssignmentDenied(string Code) : MiddleAssignmentResult;
public sealed record MiddleAssignmentInvalid(string Code) : MiddleAssignmentResult;
public sealed record MiddleAssignmentConflict(string Code) : MiddleAssignmentResult;
public sealed record MiddleAssignmentUnavailable(string Code) : MiddleAssignmentResult;
/// <summary>
/// This is the only failure case that also carries an OperationId.
/// </summary>
public sealed record MiddleAssignmentOutcomeUnknown(string Code, OperationId OperationId) : MiddleAssignmentResult;
public sealed record MiddleAssignmentCancelled(string Code) : MiddleAssignmentResult;
