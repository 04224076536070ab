namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// VA-001 command-envelope input.
/// </summary>
public sealed record ExternalOrderStoreCommand(
    ExternalOrderStoreCommandKind Kind,
    ExternalSupplierAuthorityReceipt VerifiedSupplier,
    ExternalOrderPreviewManifestReceipt? PreviewManifest,
    ExternalOrderPreviewArtifactReceipt? PreviewArtifact,
    ExternalOrderPreviewProtectionReceipt? PreviewProtection,
    ExternalNotificationId? NotificationId);
