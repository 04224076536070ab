using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Tasks;

/// <summary>
/// Outcome from a stored task assignment handoff command.
/// </summary>
public sealed record TaskAssignmentHandoffStoreReceipt(
    /// <summary>How the store applied the command.</summary>
    TaskAssignmentHandoffStoreOutcome Outcome,

    /// <summary>Handoff affected by this command.</summary>
    Guid HandoffId,

    /// <summary>Assignment version after the command.</summary>
    EntityVersion AssignmentVersion,

    /// <summary>Operation id carried by the command.</summary>
    OperationId OperationId,

    /// <summary>Fingerprint bound to this command.</summary>
    string IntentFingerprint);
