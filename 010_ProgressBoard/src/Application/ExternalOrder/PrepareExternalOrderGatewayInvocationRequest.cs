using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
///     Immutable route-preparation request for persisted external-order work.
/// </summary>
/// <param name="Session">The actor's validated application session.</param>
/// <param name="Scope">The expected project scope for the target outbox.</param>
/// <param name="OutboxId">The durable external-order outbox row identifier.</param>
/// <param name="AttemptId">The specific delivery attempt identifier.</param>
/// <param name="OperationId">The stable operation identifier for idempotency.</param>
/// <param name="ExpectedVersion">The optimistic concurrency version for the outbox.</param>
public sealed record PrepareExternalOrderGatewayInvocationRequest(
    ActiveSession Session, ResourceKey Scope, Guid OutboxId, Guid AttemptId, OperationId OperationId,
    EntityVersion ExpectedVersion);
