/*
 * Captures, as one immutable record, a staged file version's identity, blob hash and size, scan
 * outcome, content classification and ingress policy, with fingerprints and two expiry times.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

/// <summary>
/// Record equality compares every positional member, so two receipts are equal only when all values
/// match.
/// </summary>
public sealed record StagedFileVersionAuthorityReceipt(TenantId TenantId, ResourceId ProjectId, ResourceId FolderNodeId, ResourceId FileId, ResourceId VersionId, long VersionNumber, EntityVersion VersionEntityVersion, ProjectFileVersionState State, ResourceId BlobObjectId, string BlobSha256, long SizeBytes, string MediaType, string MagicType, BlobScanState ScanState, bool IsExecutable, string ScannerCode, long ScannerVersion, DateTimeOffset ScannedAtUtc, FileContentClassification Classification, string ClassificationFingerprint, long IngressPolicyVersion, string IngressPolicyFingerprint, DateTimeOffset PolicyExpiresAtUtc, string Fingerprint, DateTimeOffset ExpiresAtUtc);
