/*
 * Builds a fingerprinted preview manifest for an external order. The interface's abstract
 * BuildAsync produces a delivery-neutral receipt, and its default overload adds delivery details
 * and recomputes the fingerprint. ExternalOrderPreviewManifestHash turns a receipt's fields into a
 * fixed JSON payload and hashes it with SHA-256, so the delivery-aware overload relies on it for
 * its final step.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record ExternalOrderPreviewManifestReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ExternalOrderId OrderId,
    UserId ActorUserId,
    ResourceKey Scope,
    OperationId OperationId,
    ExternalSupplierRef Supplier,
    string SupplierFingerprint,
    string TemplateId,
    string TemplateVersion,
    string SourceFingerprint,
    string BodyHash,
    string RecipientHash,
    string ManifestFingerprint)
{
    /// <summary>
    /// Set outside the positional constructor, so the delivery-neutral receipt leaves it at its
    /// default until the delivery-aware overload assigns it with a with-expression.
    /// </summary>
    public ExternalOrderDeliveryDetails DeliveryDetails { get; init; }
}

public interface IExternalOrderPreviewManifestAuthority
{
    /// <summary>
    /// Binds the already verified template/recipient/body/order receipts into one immutable manifest.
    /// </summary>
    Task<ExternalOrderPreviewManifestReceipt?> BuildAsync(
        TenantId tenantId,
        ResourceId projectId,
        UserId actorUserId,
        ResourceKey scope,
        ExternalOrderId orderId,
        OperationId operationId,
        ExternalSupplierAuthorityReceipt selectedSupplier,
        CancellationToken cancellationToken);

    /// <summary>
    /// Extends the delivery-neutral manifest with destination, appointment time and
    /// time zone. The other fields remain untouched; ManifestFingerprint is recomputed
    /// over the complete manifest including the delivery details.
    /// </summary>
    public async Task<ExternalOrderPreviewManifestReceipt?> BuildAsync(
        TenantId tenantId,
        ResourceId projectId,
        UserId actorUserId,
        ResourceKey scope,
        ExternalOrderId orderId,
        OperationId operationId,
        ExternalSupplierAuthorityReceipt selectedSupplier,
        ExternalOrderDeliveryDetails deliveryDetails,
        CancellationToken cancellationToken)
    {
        var baseline = await BuildAsync(tenantId, projectId, actorUserId, scope, orderId, operationId,
            selectedSupplier, cancellationToken);
        // A null baseline and delivery details that fail IsValid both yield null, so callers
        // cannot tell these two cases apart.
        if (baseline is null || !ExternalOrderDeliveryDetails.IsValid(deliveryDetails))
        {
            return null;
        }

        // The with-expression copies every positional field of the baseline; only the delivery
        // details and the fingerprint change.
        var enriched = baseline with
        {
            DeliveryDetails = deliveryDetails,
            ManifestFingerprint = string.Empty
        };
        // Compute reads the enriched record, whose delivery details already passed IsValid, so it
        // returns a real hash here rather than its empty fallback.
        return enriched with { ManifestFingerprint = ExternalOrderPreviewManifestHash.Compute(enriched) };
    }
}

public static class ExternalOrderPreviewManifestHash
{
    public static string Compute(ExternalOrderPreviewManifestReceipt manifest)
    {
        // Invalid delivery details yield an empty string instead of a hash, so a manifest without
        // valid delivery details never gets a fingerprint.
        if (!ExternalOrderDeliveryDetails.IsValid(manifest.DeliveryDetails))
        {
            return string.Empty;
        }

        var delivery = manifest.DeliveryDetails;
        // The JSON properties follow the anonymous type's declaration order, so reordering,
        // renaming or adding a field, or changing the schema string, changes every fingerprint.
        // ManifestFingerprint itself is left out, so its current value never influences the
        // result.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "nws/external-order-preview-manifest/v2", tenant = manifest.TenantId.Value,
            project = manifest.ProjectId.Value, order = manifest.OrderId.Value,
            actor = manifest.ActorUserId.Value, scopeTenant = manifest.Scope.Tenant.Value,
            scopeProject = manifest.Scope.Project.Value, scopeResource = manifest.Scope.Resource.Value,
            operation = manifest.OperationId.Value, authority = manifest.Supplier.Authority,
            partner = manifest.Supplier.PartnerId, branch = manifest.Supplier.BranchId,
            contact = manifest.Supplier.ContactId, supplierVersion = manifest.Supplier.Version,
            supplierFingerprint = manifest.SupplierFingerprint,
            destination = delivery.Destination,
            scheduledAtUtc = delivery.ScheduledAt.ToUniversalTime(),
            timeZoneId = delivery.TimeZoneId,
            googleMapsUrl = delivery.GoogleMapsUrl,
            deliveryFingerprint = delivery.Fingerprint,
            templateId = manifest.TemplateId, templateVersion = manifest.TemplateVersion,
            sourceFingerprint = manifest.SourceFingerprint,
            bodyHash = manifest.BodyHash, recipientHash = manifest.RecipientHash
        });
        // Returns 64 uppercase hex characters, because SHA-256 gives 32 bytes and each byte
        // becomes two characters.
        return Convert.ToHexString(SHA256.HashData(payload));
    }
}
