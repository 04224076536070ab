/*
 * Two immutable positional records describe a gateway call for an outbox entry: one for when the
 * call begins and one for when its result is recorded. The result record refers back to its begin
 * record through BeginId and BeginFingerprint, and each record carries previous and current entity
 * versions.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Domain.ExternalOrder;

/// <summary>
/// Record equality compares every field, so two begin entries are equal only when all ids,
/// fingerprints, keys and versions match.
/// </summary>
public sealed record ExternalOrderGatewayBeginLedger(
    Guid BeginId,
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OutboxId,
    Guid InvocationId,
    Guid GrantId,
    string GrantFingerprint,
    string GatewayIdempotencyKey,
    Common.OperationId ExecuteOperationId,
    DateTimeOffset BeganAtUtc,
    Common.EntityVersion PreviousVersion,
    Common.EntityVersion CurrentVersion,
    string InvocationFingerprint,
    string IntentFingerprint,
    string BeginFingerprint);

/// <summary>
/// Repeats GatewayIdempotencyKey and BeginFingerprint from the begin record, so a result can be
/// paired with its begin entry by value.
/// </summary>
public sealed record ExternalOrderGatewayResultLedger(
    Guid ResultId,
    TenantId TenantId,
    ResourceId ProjectId,
    Guid OutboxId,
    Guid InvocationId,
    Guid BeginId,
    string GatewayIdempotencyKey,
    string GatewayResponseFingerprint,
    string GatewayOutcome,
    string ProviderReferenceHash,
    DateTimeOffset RecordedAtUtc,
    Common.EntityVersion PreviousVersion,
    Common.EntityVersion CurrentVersion,
    ExternalOrderOutboxState State,
    string BeginFingerprint,
    string ResultFingerprint);
