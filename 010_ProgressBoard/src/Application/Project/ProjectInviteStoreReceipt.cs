/*
 * Positional record reporting a project invite store call: its outcome with the invite's id,
 * version, state, issuer, target, expiry, issuing operation, fingerprint and event count.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

public sealed record ProjectInviteStoreReceipt(
    ProjectMembershipStoreOutcome Outcome,
    ResourceId InviteId,
    EntityVersion InviteVersion,
    ProjectInviteState State,
    UserId IssuerUserId,
    UserId TargetUserId,
    DateTimeOffset ExpiresAtUtc,
    OperationId IssueOperationId,
    string IntentFingerprint,
    int EventCount);
