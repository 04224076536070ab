namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Members take implicit values from zero, so inserting or reordering them changes the numbers of
/// those that follow.
/// </summary>
public enum ExternalOrderStoreCommandKind
{
    /// <summary>
    /// As member zero, this is what an unset or default kind reads as.
    /// </summary>
    ClaimRequest,
    FreeformNotificationOnly,
    RemoteFreeForm,
    DraftOrder,
    AssignedWork
}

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
