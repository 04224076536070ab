/*
 * Request records for claiming and reconciling an external-order outbox entry, plus a record
 * holding a provider's delivery status. The reconcile request and the status record both carry
 * ClaimId and LeaseEpoch next to the outbox id.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Value-equality record; it does not validate the identifiers or version it carries.
/// </summary>
public sealed record ClaimExternalOrderOutboxRequest(
    ActiveSession Session,
    ResourceKey Scope,
    Guid OutboxId,
    OperationId OperationId,
    EntityVersion ExpectedVersion);

public sealed record ReconcileExternalOrderOutboxRequest(
    ActiveSession Session,
    ResourceKey Scope,
    Guid OutboxId,
    Guid ClaimId,
    long LeaseEpoch,
    OperationId OperationId,
    EntityVersion ExpectedVersion);

/// <summary>
/// Ties a delivery state to one outbox claim and lease epoch, with observed and valid-until times;
/// the record itself enforces nothing about them.
/// </summary>
public sealed record ExternalOrderProviderStatusAuthority(
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OutboxId,
    Guid ClaimId,
    long LeaseEpoch,
    OperationId ProviderOperationId,
    ExternalOrderProviderDeliveryState State,
    string? ProviderReferenceHash,
    DateTimeOffset ObservedAtUtc,
    DateTimeOffset ValidUntilUtc,
    EntityVersion AuthorityVersion,
    bool NotSentConfirmedAuthorized,
    string AuthorityFingerprint);
