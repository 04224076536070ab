namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// VA-001 preview-only encrypted artifact staging receipt.
/// </summary>
public sealed record ExternalOrderPreviewArtifactReceipt(
    string SchemaVersion,
    ProgressBoard.Core.Identity.TenantId TenantId,
    ProgressBoard.Core.Identity.ResourceId ProjectId,
    ExternalOrderId OrderId,
    ProgressBoard.Core.Identity.UserId ActorUserId,
    ProgressBoard.Core.Identity.ResourceKey Scope,
    ProgressBoard.Domain.Common.OperationId OperationId,
    Guid EvidenceId,
    string ManifestFingerprint,
    string BodyHash,
    string RecipientHash,
    string ProtectionAlgorithm,
    string KeyVersion,
    string ProtectionPolicyVersion,
    string CiphertextHash,
    DateTimeOffset StagedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    bool IsEncrypted,
    bool IsAccessControlled,
    bool IsCustomerScoped,
    bool IsKeySeparated,
    bool PlaintextFallbackUsed,
    string ReceiptFingerprint);
