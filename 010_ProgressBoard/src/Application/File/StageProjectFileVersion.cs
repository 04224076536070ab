/*
 * Stages a new version of a project file and reports one coded result record per outcome. A
 * request passes through six stages in order: shape checks, capability authorization, receipt
 * verification, and a reservation from the allocator keyed by a SHA-256 intent fingerprint. The
 * two final stages build a Staged NonDestructiveFileVersion and store it through the atomic
 * repository. The store's receipt is accepted only if it echoes the built version field by field.
 * Failures before the store call map to Denied, Invalid, Conflict or Unavailable. A throw from the
 * store, or a receipt that does not match, maps to OutcomeUnknown carrying the operation id.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

/// <summary>
/// Each failure record carries a fixed code string from the factory helpers at the end of the
/// class.
/// </summary>
public sealed record StageProjectFileVersionInvalid(string Code) : StageProjectFileVersionResult;
public sealed record StageProjectFileVersionConflict(string Code) : StageProjectFileVersionResult;
public sealed record StageProjectFileVersionUnavailable(string Code) : StageProjectFileVersionResult;
/// <summary>
/// Returned when the store call throws or its receipt differs from the staged version, so the
/// write's effect cannot be judged here; the operation id is passed back with it.
/// </summary>
public sealed record StageProjectFileVersionOutcomeUnknown(string Code, OperationId OperationId) : StageProjectFileVersionResult;
public sealed record StageProjectFileVersionCancelled(string Code) : StageProjectFileVersionResult;

public sealed class StageProjectFileVersionService
{
    /// <summary>
    /// Capability name checked by the authorizer for every request before any receipt is examined.
    /// </summary>
    public const string WriteCapability = "Document.Write";
    private readonly ICapabilityAuthorizer auth;
    private readonly IStageFileAuthorityVerifier verifier;
    private readonly IFileVersionIdAllocator allocator;
    private readonly IStageProjectFileAtomicRepository repo;
    private readonly Func<DateTimeOffset> clock;

    public StageProjectFileVersionService(
        ICapabilityAuthorizer auth,
        IStageFileAuthorityVerifier verifier,
        IFileVersionIdAllocator allocator,
        IStageProjectFileAtomicRepository repo,
        Func<DateTimeOffset>? clock = null)
    {
        this.auth = auth;
        this.verifier = verifier;
        this.allocator = allocator;
        this.repo = repo;
        // A supplied clock replaces DateTimeOffset.UtcNow; it is read once per request.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<StageProjectFileVersionResult> ExecuteAsync(
        StageProjectFileVersionRequest q, CancellationToken ct)
    {
        // Cancellation is checked only here; after this the token is only passed on to the
        // allocator and the repository.
        if (ct.IsCancellationRequested)
        {
            return new StageProjectFileVersionCancelled("FILE_STAGE_CANCELLED");
        }
        // The scope's resource must be the project itself and must share the session's tenant; any
        // shape failure returns Denied rather than Invalid.
        if (q is null || q.Session is null || q.Session.IsUsable is false ||
             q.ProjectScope.IsComplete is false ||
             q.Session.Tenant != q.ProjectScope.Tenant ||
             q.ProjectScope.Project != q.ProjectScope.Resource ||
            q.OperationId.IsValid is false)
        {
            return Deny();
        }

        AuthorizationDecision authz;
        try
        {
            // A throwing authorizer yields Unavailable, while an explicit refusal below yields
            // Denied.
            authz = auth.Authorize(q.Session, q.ProjectScope, WriteCapability);
        }
        catch
        {
            return Unavailable();
        }

        if (authz.Allowed is false)
        {
            return Deny();
        }

        // The single reading is shared by every verifier call and the future-scan check, so all of
        // them judge the same instant.
        var now = clock();
        try
        {
        // The blob must be clean, non-executable and sized in (0, MaximumSizeBytes], so 0 fails
        // and exactly the maximum passes. Its declared media type must equal its sniffed magic
        // type, and both must be in the policy's ordinal allow lists. Because && binds tighter
        // than ||, the existing-file clause applies only when that receipt is present. It must
        // then verify and sit in the same folder.
        if (q.BlobReceipt is null || q.IngressPolicyReceipt is null || q.FolderReceipt is null ||
            verifier.Verify(q.BlobReceipt, q.Session.Tenant, q.ProjectScope.Project, now) is false ||
            verifier.Verify(q.IngressPolicyReceipt, q.Session.Tenant, now) is false ||
            verifier.Verify(q.FolderReceipt, q.Session.Tenant, q.ProjectScope.Project, now) is false ||
            q.FolderReceipt.CanRead is false ||
            q.FolderReceipt.CanWrite is false ||
            q.BlobReceipt.ScanState != BlobScanState.Clean ||
            q.BlobReceipt.IsExecutable ||
            q.BlobReceipt.SizeBytes <= 0 ||
            q.BlobReceipt.SizeBytes > q.IngressPolicyReceipt.MaximumSizeBytes ||
            q.BlobReceipt.MediaType != q.BlobReceipt.MagicType ||
            q.IngressPolicyReceipt.AllowedMediaTypes.Contains(q.BlobReceipt.MediaType,
                StringComparer.Ordinal) is false ||
            q.IngressPolicyReceipt.AllowedMagicTypes.Contains(q.BlobReceipt.MagicType,
                StringComparer.Ordinal) is false ||
            q.IngressPolicyReceipt.AllowedClassifications.Contains(q.BlobReceipt.Classification) is false ||
            q.BlobReceipt.ScannedAtUtc > now ||
            CanonicalScanner(q.BlobReceipt.ScannerCode) is false ||
            q.ExistingFileReceipt is not null &&
            (verifier.Verify(q.ExistingFileReceipt, q.Session.Tenant, q.ProjectScope.Project, now) is false ||
             q.ExistingFileReceipt.FolderNodeId != q.FolderReceipt.FolderNodeId))
        {
            return Invalid();
        }
        }
        catch
        {
            // Any exception thrown by the verifier or by a receipt property is reported as
            // Invalid.
            return Invalid();
        }

        string canonical;
        try
        {
            // The canonical name returned here feeds the intent fingerprint and is later compared
            // with the store's CanonicalName.
            canonical = NonDestructiveFileVersion.ValidateDisplayName(q.DisplayName);
            // Both hashes must be exactly 64 uppercase hexadecimal characters, so lowercase hex is
            // rejected.
            if (CanonicalHash(q.BlobReceipt.Sha256) is false ||
                CanonicalHash(q.BlobReceipt.ClassificationFingerprint) is false ||
                string.IsNullOrWhiteSpace(q.BlobReceipt.MediaType))
            {
                return Invalid();
            }
        }
        catch
        {
            return Invalid();
        }
        // The fingerprint ties the reservation to these exact inputs; if the allocator answers
        // with a different fingerprint, the request is treated as a Conflict.
        var intent = Intent(q, canonical);
        var key = new FileVersionReservationKey(
            q.Session.Tenant, q.Session.User, "File.Version.Stage", q.OperationId, intent);
        // For a new file the id is None and the expected number is 0 + 1 = 1; an existing file at
        // version 4 expects 5.
        var existingId = q.ExistingFileReceipt?.FileId ?? ResourceId.None;
        var expected = (q.ExistingFileReceipt?.CurrentVersionNumber ?? 0L) + 1L;
        FileVersionReservation r;
        try
        {
            // An allocator failure happens before anything is stored, so it is reported as
            // Unavailable.
            r = await allocator.ReserveAsync(key, existingId, expected, ct);
        }
        catch
        {
            return Unavailable();
        }
        // The reservation must carry the same intent, real ids and the expected number. For an
        // existing file it must also keep that file's id.
        if (r.Outcome == FileVersionReservationOutcome.Conflict ||
            r.IntentFingerprint != intent ||
            r.FileId.IsNone || r.VersionId.IsNone ||
            r.VersionNumber != expected ||
            (existingId.IsNone is false && r.FileId != existingId))
        {
            return Conflict();
        }

        NonDestructiveFileVersion version;
        try
        {
        // The version is built in the Staged state with entity version 1; any constructor
        // exception is reported as Invalid.
        version = new NonDestructiveFileVersion(q.Session.Tenant, q.ProjectScope.Project,
            q.FolderReceipt.FolderNodeId, r.FileId, r.VersionId, r.VersionNumber,
            q.DisplayName, q.BlobReceipt.BlobObjectId, q.BlobReceipt.Sha256,
            q.BlobReceipt.SizeBytes, q.BlobReceipt.MediaType, ProjectFileVersionState.Staged,
            new EntityVersion(1), q.BlobReceipt.ScannerCode, q.BlobReceipt.ScannerVersion,
            q.BlobReceipt.ScannedAtUtc, q.BlobReceipt.Classification,
            q.BlobReceipt.ClassificationFingerprint, q.IngressPolicyReceipt.PolicyVersion,
            q.IngressPolicyReceipt.Fingerprint);
        }
        catch
        {
            return Invalid();
        }
        StageFileStoreReceipt rr;
        try
        {
            // A throw here leaves the write's effect undetermined, so it maps to OutcomeUnknown
            // instead of Unavailable.
            rr = await repo.StageAsync(key, version, q.ExistingFileReceipt, ct);
        }
        catch
        {
            return Unknown(q.OperationId);
        }
        if (rr.Outcome == StageFileStoreOutcome.Conflict)
        {
            return Conflict();
        }
        if (rr.Outcome == StageFileStoreOutcome.Unavailable)
        {
            return Unavailable();
        }
        // Ready is returned only when the receipt matches the staged version exactly; anything
        // else is reported as unknown, not as a failure.
        return ReceiptExact(rr, version, q, intent, canonical)
            ? new StageProjectFileVersionReady(rr.FileId, rr.VersionId, rr.VersionNumber, rr.State, version.DisplayName)
            : Unknown(q.OperationId);
    }

    /// <summary>
    /// Besides echoing every stored field, the receipt must show exactly one version for this
    /// identity and one journal event. The published version and blob ids must equal the existing
    /// file's, and both are null for a new file.
    /// </summary>
    private static bool ReceiptExact(StageFileStoreReceipt r, NonDestructiveFileVersion v,
        StageProjectFileVersionRequest q, string intent, string canonical)
    {
        return r.FileId == v.FileId && r.VersionId == v.VersionId &&
            r.VersionNumber == v.VersionNumber &&
            r.EntityVersion.Value == 1 && r.State == ProjectFileVersionState.Staged &&
            r.CanonicalName == canonical && r.BlobObjectId == v.BlobObjectId &&
            r.BlobSha256 == v.BlobSha256 &&
            r.CurrentPublishedVersionId == q.ExistingFileReceipt?.CurrentPublishedVersionId &&
            r.CurrentPublishedBlobId == q.ExistingFileReceipt?.CurrentPublishedBlobId &&
            r.OperationId == q.OperationId && r.IntentFingerprint == intent &&
            r.VersionCountForIdentity == 1 && r.JournalEventCount == 1 &&
            r.ScannerCode == v.ScannerCode && r.ScannerVersion == v.ScannerVersion &&
            r.ScannedAtUtc == v.ScannedAtUtc && r.Classification == v.Classification &&
            r.ClassificationFingerprint == v.ClassificationFingerprint &&
            r.IngressPolicyVersion == v.IngressPolicyVersion &&
            r.IngressPolicyFingerprint == v.IngressPolicyFingerprint;
    }

    /// <summary>
    /// Serializes a fixed prefix and every input that defines the staged version to UTF-8 JSON,
    /// then hashes it with SHA-256. The receipts were null-checked by the caller, hence the
    /// null-forgiving operators.
    /// </summary>
    private static string Intent(StageProjectFileVersionRequest q, string canonical)
    {
        const string prefix = "brilevio/file-stage/v2";
        var tenant = q.Session.Tenant.ToString();
        var project = q.ProjectScope.Project.ToString();
        var folder = q.FolderReceipt!.FolderNodeId.ToString();
        long folderVersion = q.FolderReceipt.Version.Value;
        var folderFp = q.FolderReceipt.Fingerprint;
        string name = canonical;
        var blob = q.BlobReceipt!.BlobObjectId.ToString();
        long blobVersion = q.BlobReceipt.BlobVersion.Value;
        var sha = q.BlobReceipt.Sha256;
        var blobFp = q.BlobReceipt.Fingerprint;
        var scanner = q.BlobReceipt.ScannerCode;
        long scannerVersion = q.BlobReceipt.ScannerVersion;
        var scannedAt = q.BlobReceipt.ScannedAtUtc;
        var classification = q.BlobReceipt.Classification;
        var classificationFp = q.BlobReceipt.ClassificationFingerprint;
        long ingressVersion = q.IngressPolicyReceipt!.PolicyVersion;
        var ingressFp = q.IngressPolicyReceipt.Fingerprint;
        long maxSize = q.IngressPolicyReceipt.MaximumSizeBytes;
        // The allow lists are sorted ordinally, so the same policy listed in a different order
        // gives the same fingerprint.
        var types = q.IngressPolicyReceipt.AllowedMediaTypes.Order(StringComparer.Ordinal);
        var magicTypes = q.IngressPolicyReceipt.AllowedMagicTypes.Order(StringComparer.Ordinal);
        var classifications = q.IngressPolicyReceipt.AllowedClassifications.Order();
        // For a new file these four fields serialize as null, which keeps the hash distinct from
        // any existing-file request.
        string? existing = q.ExistingFileReceipt?.FileId.ToString();
        long? existingVersion = q.ExistingFileReceipt?.FileVersion.Value;
        long? currentVersion = q.ExistingFileReceipt?.CurrentVersionNumber;
        var existingFp = q.ExistingFileReceipt?.Fingerprint;
        var canonicalJson = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                prefix, tenant, project, folder, folderVersion, folderFp, name, blob,
                blobVersion, sha, blobFp, scanner, scannerVersion, scannedAt,
                classification, classificationFp, ingressVersion, ingressFp,
                maxSize, types, magicTypes, classifications, existing,
                existingVersion, currentVersion, existingFp
            });
        // Convert.ToHexString emits uppercase, so the 64-character result has the same form
        // CanonicalHash accepts.
        return Convert.ToHexString(SHA256.HashData(canonicalJson));
    }

    private static bool CanonicalHash(string? x) =>
        x?.Length == 64 && x.All(c => char.IsDigit(c) || c is >= 'A' and <= 'F');

    /// <summary>
    /// The code must already be trimmed and uppercase and use only ASCII letters, digits, '-', '.'
    /// or '_'. For example "AV-SCAN.2" passes, while " av-scan" fails.
    /// </summary>
    private static bool CanonicalScanner(string? x) =>
        string.IsNullOrWhiteSpace(x) is false && x == x.Trim().ToUpperInvariant() &&
        x.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    /// <summary>
    /// Each factory returns a fresh record with its fixed code; only Unknown also carries the
    /// operation id.
    /// </summary>
    private static StageProjectFileVersionDenied Deny() => new("FILE_STAGE_DENIED");
    private static StageProjectFileVersionInvalid Invalid() => new("FILE_STAGE_INVALID");
    private static StageProjectFileVersionConflict Conflict() => new("FILE_STAGE_CONFLICT");
    private static StageProjectFileVersionUnavailable Unavailable() => new("FILE_STAGE_UNAVAILABLE");
    private static StageProjectFileVersionOutcomeUnknown Unknown(OperationId op) =>
        new("FILE_STAGE_OUTCOME_UNKNOWN", op);
}
