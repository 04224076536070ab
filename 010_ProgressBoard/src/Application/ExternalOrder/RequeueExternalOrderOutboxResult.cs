using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Closed set of outcomes for a lost-worker requeue. Callers match on the concrete type, so a new
/// outcome needs handling at every match site.
/// </summary>
public abstract record RequeueExternalOrderOutboxResult;

/// <summary>
/// Version and RequeueCount are the post-requeue values, so a follow-up write can use Version as
/// its expected version.
/// </summary>
public sealed record RequeueExternalOrderOutboxReady(
    Guid OutboxId,
    EntityVersion Version,
    int RequeueCount)
    : RequeueExternalOrderOutboxResult;

/// <summary>
/// Code identifies why the requeue was refused. It is not user-facing text.
/// </summary>
public sealed record RequeueExternalOrderOutboxBlocked(string Code)
    : RequeueExternalOrderOutboxResult;

public sealed record RequeueExternalOrderOutboxConflict(string Code)
    : RequeueExternalOrderOutboxResult;

public sealed record RequeueExternalOrderOutboxUnavailable(string Code)
    : RequeueExternalOrderOutboxResult;

/// <summary>
/// Completed store receipt for one durable lost-worker requeue transition.
/// </summary>
public sealed record ExternalOrderRequeueStoreReceipt(
    ExternalOrderRequeueStoreOutcome Outcome,
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OutboxId,
    Guid TombstonedClaimId,
    long TombstonedLeaseEpoch,
    ExternalOrderOutboxState PreviousState,
    ExternalOrderOutboxState CurrentState,
    EntityVersion PreviousVersion,
    EntityVersion CurrentVersion,
    OperationId AppliedOperationId,
    string AuthorizationFingerprint,
    string IntentFingerprint,
    int PreviousRequeueCount,
    int NewRequeueCount,
    int OutboxRows,
    int EventRows,
    int AuditRows,
    int MailRows);
