/*
 * Records used to reconcile gateway status: the request names a session, scope, outbox entry,
 * invocation and operation ID, and the authority ties one order and notification to their ledger,
 * outbox state and fingerprint.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record ReconcileExternalOrderGatewayStatusRequest(
    ActiveSession Session,
    ResourceKey Scope,
    Guid OutboxId,
    Guid InvocationId,
    OperationId OperationId);

public sealed record ExternalOrderGatewayResultAuthority(
    Guid OrderId,
    Guid NotificationId,
    ExternalOrderGatewayResultLedger Ledger,
    ExternalOrderOutboxState State,
    string AuthorityFingerprint);
