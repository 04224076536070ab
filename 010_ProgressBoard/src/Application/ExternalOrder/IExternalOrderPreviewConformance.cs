/*
 * Declares the protected preview pipeline for external orders. A provider acquires a protection
 * grant for a session and project scope, the grant creates a stager, and the stager stages an
 * artifact from a verified manifest. Conformance is collected as evidence and read back as an
 * authority snapshot by operation id.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Names five protected surfaces, from Main at 0 to Backup at 4.
/// </summary>
public enum ExternalOrderPreviewProtectedSurface
{
    Main = 0,
    Wal = 1,
    Journal = 2,
    Temp = 3,
    Backup = 4
}

public interface IExternalOrderPreviewArtifactStager
{
    Task<ExternalOrderPreviewArtifactReceipt> StageAsync(
        ExternalOrderPreviewManifestReceipt verifiedManifest,
        CancellationToken cancellationToken);
}

/// <summary>
/// Is IAsyncDisposable, so holders dispose it asynchronously, typically with await using around the
/// stager's use.
/// </summary>
public interface IExternalOrderPreviewProtectionGrant : IAsyncDisposable
{
    ExternalOrderPreviewProtectionReceipt Receipt { get; }
    IExternalOrderPreviewArtifactStager CreateStager();
}

public interface IExternalOrderPreviewProtectionProvider
{
    ValueTask<IExternalOrderPreviewProtectionGrant> AcquireAsync(
        ActiveSession session,
        ResourceKey projectScope,
        CancellationToken cancellationToken);
}

public interface IExternalOrderPreviewProtectionConformanceCandidate
{
    ValueTask<ExternalOrderPreviewProtectionEvidence> CollectEvidenceAsync(
        ExternalOrderPreviewProtectionProbeContext context,
        CancellationToken cancellationToken);
}

public interface IExternalOrderPreviewConformanceReceiptAuthority
{
    ValueTask<ExternalOrderPreviewConformanceAuthoritySnapshot> ReadAsync(
        TenantId tenantId,
        ResourceId projectId,
        OperationId conformanceOperationId,
        CancellationToken cancellationToken);
}

/// <summary>
/// Pairs a receipt with an already created stager and is also IAsyncDisposable.
/// </summary>
public interface IExternalOrderProtectedPreviewStagerLease : IAsyncDisposable
{
    ExternalOrderPreviewProtectionReceipt Receipt { get; }
    IExternalOrderPreviewArtifactStager Stager { get; }
}
