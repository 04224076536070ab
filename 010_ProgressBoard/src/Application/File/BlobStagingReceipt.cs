/*
 * Immutable positional record holding a staged blob's tenant, project and versioned identity,
 * content hash, size, declared and detected types, scan outcome, classification, expiry time and
 * fingerprint; as a record it compares by value.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

public sealed record BlobStagingReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId BlobObjectId,
    EntityVersion BlobVersion,
    string Sha256,
    long SizeBytes,
    string MediaType,
    string MagicType,
    BlobScanState ScanState,
    bool IsExecutable,
    string ScannerCode,
    long ScannerVersion,
    DateTimeOffset ScannedAtUtc,
    FileContentClassification Classification,
    string ClassificationFingerprint,
    DateTimeOffset ExpiresAtUtc,
    string Fingerprint);
