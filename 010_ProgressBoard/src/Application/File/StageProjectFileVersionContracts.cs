/*
 * Holds the data returned when a project file version is staged. One record is a detailed store
 * receipt: file, version and blob identity, content hash, scan, classification and ingress-policy
 * metadata. The other is a result that is either ready or denied with a code.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

/// <summary>
/// The two current-published ids are nullable, so a receipt can have no published version.
/// </summary>
public sealed record StageFileStoreReceipt(
    StageFileStoreOutcome Outcome,
    ResourceId FileId,
    ResourceId VersionId,
    long VersionNumber,
    EntityVersion EntityVersion,
    ProjectFileVersionState State,
    string CanonicalName,
    ResourceId BlobObjectId,
    string BlobSha256,
    ResourceId? CurrentPublishedVersionId,
    ResourceId? CurrentPublishedBlobId,
    OperationId OperationId,
    string IntentFingerprint,
    int VersionCountForIdentity,
    int JournalEventCount,
    string ScannerCode,
    long ScannerVersion,
    DateTimeOffset ScannedAtUtc,
    FileContentClassification Classification,
    string ClassificationFingerprint,
    long IngressPolicyVersion,
    string IngressPolicyFingerprint);

/// <summary>Закрытый application result: только ready или denied, без exception-driven ветвлений.</summary>
public abstract record StageProjectFileVersionResult;

/// <summary>
/// Carries only identity, version number, state and display name, not the receipt's scan or blob
/// details.
/// </summary>
public sealed record StageProjectFileVersionReady(
    ResourceId FileId,
    ResourceId VersionId,
    long VersionNumber,
    ProjectFileVersionState State,
    string DisplayName) : StageProjectFileVersionResult;

/// <summary>Закрытый deny‑код.</summary>
public sealed record StageProjectFileVersionDenied(string Code) : StageProjectFileVersionResult;
