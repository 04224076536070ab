using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>큐 snapshot과 preview Manifest, 원본 receipt, 보호 receipt를 함께 묶은 값이다.</summary>
public sealed record ExternalOrderQueueAuthority(
    ExternalOrderNotificationQueueSnapshot Snapshot, ExternalOrderPreviewManifestReceipt Manifest,
    ExternalOrderPreviewArtifactReceipt Artifact, ExternalOrderPreviewProtectionReceipt Protection);

/// <summary>tenant/project, 수행자, 주문, operation, 명령과 intent 지문으로 이루어진 호출 identity다.</summary>
public sealed record ExternalOrderQueueStoreKey(
    TenantId TenantId, ResourceId ProjectId, UserId Actor, ExternalOrderId OrderId,
    OperationId OperationId, string Command, string IntentFingerprint);

/// <summary>
/// 기대 version과 통지·증빙 identity, Manifest/receipt 지문, 본문/수신자 hash,
/// 원본 지문과 template/key/policy version을 담은 명령 값이다.
/// </summary>
public sealed record ExternalOrderQueueStoreCommand(
    EntityVersion ExpectedVersion, ExternalNotificationId NotificationId, Guid EvidenceId,
    string ManifestFingerprint, string ArtifactReceiptFingerprint, string ProtectionReceiptFingerprint,
    string BodyHash, string RecipientHash, string SourceFingerprint,
    string TemplateId, string TemplateVersion, string KeyVersion, string PolicyVersion);
