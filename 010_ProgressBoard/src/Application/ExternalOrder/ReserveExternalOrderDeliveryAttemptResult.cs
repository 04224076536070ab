using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>Delivery reservation request. Tenant, project, and caller come only from the active session.</summary>
public sealed record ReserveExternalOrderDeliveryAttemptRequest(
    ActiveSession Session,
    ResourceKey Scope,
    Guid OutboxId,
    Guid DispatchAuthorizationId,
    OperationId AttemptOperationId,
    EntityVersion ExpectedVersion);

/// <summary>Exact scoped current Dispatch authority; serialized form is a snapshot, not client command truth.</summary>
public sealed record ExternalOrderDispatchAuthorizationAuthority(
    Guid AuthorizationId,
    ExternalOrderDispatchAuthorizationReceipt Receipt,
    ExternalOrderOutboxState State,
    int NextAttemptSequence,
    string AuthorityFingerprint);
