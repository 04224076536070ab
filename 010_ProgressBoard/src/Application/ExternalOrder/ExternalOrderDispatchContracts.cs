/*
 * Declares two immutable records: a request that names an outbox entry, a claim and a lease epoch
 * inside a session and scope, and an authority result that bundles the entry, the claim, the
 * preview receipts, the prior operation IDs and a fingerprint.
 */
using ProgressBoard.Core.Identity; using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common; using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;
public sealed record AuthorizeExternalOrderDispatchRequest(ActiveSession Session,ResourceKey Scope,Guid OutboxId,Guid ClaimId,long LeaseEpoch,OperationId OperationId,EntityVersion ExpectedVersion);
public sealed record ExternalOrderDispatchAuthority(ExternalOrderSafeOutboxEntry Entry,ExternalOrderOutboxClaimAuthority Claim,ExternalOrderPreviewArtifactReceipt Artifact,
    ExternalOrderPreviewProtectionReceipt Protection,ExternalOrderPreviewProtectionConformanceReceipt Conformance,
    IReadOnlyList<OperationId> PriorOperationIds,string AuthorityFingerprint);
