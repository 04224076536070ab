using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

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
