/*
 * Defines two immutable records that only carry data: a snapshot of an external order's supplier
 * authority, notification and preview-artifact details, and a receipt recording one actor's
 * supplier authority within a tenant and project. As C# records, both compare by the values of all
 * their members.
 */
namespace ProgressBoard.Application.ExternalOrder
{
    /// <summary>
    /// NotificationId is the only member marked nullable, so a snapshot can exist before any
    /// notification is attached.
    /// </summary>
    public sealed record ExternalOrderAuthoritySnapshot(
        Core.Identity.TenantId TenantId,
        Core.Identity.ResourceId ProjectId,
        ExternalOrderId OrderId,
        Domain.Common.EntityVersion Version,
        ExternalSupplierRef Supplier,
        string SupplierDisplay,
        string MaskedRecipientDisplay,
        string SupplierAuthorityVersion,
        string SupplierAuthorityFingerprint,
        ExternalNotificationId? NotificationId,
        ExternalNotificationState NotificationState,
        string PreviewContentHash,
        string RecipientHash,
        string TemplateId,
        string TemplateVersion,
        string SourceFingerprint,
        string ManifestFingerprint,
        System.Guid PreviewEvidenceId,
        string ArtifactReceiptFingerprint,
        string ArtifactKeyVersion,
        string ArtifactPolicyVersion);

    /// <summary>
    /// IsActive and IsEligible are independent flags, so a receipt can describe a supplier that is
    /// active but not eligible, or the reverse.
    /// </summary>
    public sealed record ExternalSupplierAuthorityReceipt(
        Core.Identity.TenantId TenantId,
        Core.Identity.ResourceId ProjectId,
        Core.Identity.UserId ActorUserId,
        Core.Identity.ResourceKey Scope,
        ExternalSupplierRef Supplier,
        string DisplayName,
        string MaskedRecipient,
        string AuthorityVersion,
        bool IsActive,
        bool IsEligible,
        string Fingerprint);
}
