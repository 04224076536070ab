/*
 * Declares the contracts that the file workflows use. Receipt verifiers answer yes or no for a
 * tenant, a project and a time the caller supplies. Reservation ports take typed keys, atomic
 * stores return receipts whose outcome enums list Committed, Replayed, Conflict and Unavailable,
 * and one reader returns trash projections. A staging flow can pass one FileVersionReservationKey
 * to both IFileVersionIdAllocator and IStageProjectFileAtomicRepository. The publication, trash
 * and edit-lease stores instead take a plain string idempotency key with an intent fingerprint.
 * These are only contracts, so every rule they imply belongs to the implementations.
 */
namespace ProgressBoard.Application.File;

/// <summary>
/// StageFileStoreOutcome, PublishFileStoreOutcome and TrashRestoreStoreOutcome have the same four
/// members in the same order, so their numeric values line up; they are still distinct types and
/// need an explicit cast to convert between them.
/// </summary>
public enum StageFileStoreOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable
}

public enum PublishFileStoreOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable
}

public enum TrashRestoreCommand
{
    Trash,
    Restore
}

public enum TrashRestoreStoreOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable
}

/// <summary>
/// Unlike the store outcomes above, this reservation outcome has no Unavailable member, only three
/// named members.
/// </summary>
public enum TrashRecordReservationOutcome
{
    Committed,
    Replayed,
    Conflict
}

/// <summary>
/// Each overload checks one receipt kind against the caller's tenant, plus the project where it is
/// a parameter, at the instant now. The ingress policy overload takes no project, so that receipt
/// is checked at tenant scope only. Because now is an argument, a caller can evaluate several
/// receipts at one instant.
/// </summary>
public interface IStageFileAuthorityVerifier
{
    bool Verify(
        BlobStagingReceipt receipt,
        ProgressBoard.Core.Identity.TenantId tenant,
        ProgressBoard.Core.Identity.ResourceId project,
        DateTimeOffset now);

    bool Verify(
        FileIngressPolicyReceipt receipt,
        ProgressBoard.Core.Identity.TenantId tenant,
        DateTimeOffset now);

    bool Verify(
        WritableFolderReceipt receipt,
        ProgressBoard.Core.Identity.TenantId tenant,
        ProgressBoard.Core.Identity.ResourceId project,
        DateTimeOffset now);

    bool Verify(
        ExistingFileAuthorityReceipt receipt,
        ProgressBoard.Core.Identity.TenantId tenant,
        ProgressBoard.Core.Identity.ResourceId project,
        DateTimeOffset now);
}

public interface IFilePublicationAuthorityVerifier
{
    bool Verify(
        FilePublicationAuthorityReceipt receipt,
        ProgressBoard.Core.Identity.TenantId tenant,
        ProgressBoard.Core.Identity.ResourceId project,
        DateTimeOffset now);

    bool Verify(
        StagedFileVersionAuthorityReceipt receipt,
        ProgressBoard.Core.Identity.TenantId tenant,
        ProgressBoard.Core.Identity.ResourceId project,
        DateTimeOffset now);
}

/// <summary>
/// Follows the same pattern as the other verifiers. The lease policy receipt is checked without a
/// project, and the lease authority receipt is the only one here that is also bound to a specific
/// file id.
/// </summary>
public interface IFileEditLeaseAuthorityVerifier
{
    bool Verify(FileEditAuthorityReceipt r, ProgressBoard.Core.Identity.TenantId tenant, ProgressBoard.Core.Identity.ResourceId project, DateTimeOffset now);
    bool Verify(FileEditFolderAuthorityReceipt r, ProgressBoard.Core.Identity.TenantId tenant, ProgressBoard.Core.Identity.ResourceId project, DateTimeOffset now);
    bool Verify(FileEditLeasePolicyReceipt r, ProgressBoard.Core.Identity.TenantId tenant, DateTimeOffset now);
    bool Verify(FileEditLeaseAuthorityReceipt r, ProgressBoard.Core.Identity.TenantId tenant, ProgressBoard.Core.Identity.ResourceId project, ProgressBoard.Core.Identity.ResourceId file, DateTimeOffset now);
}

/// <summary>
/// The policy receipt is checked per tenant only. The hidden trash record receipt also takes an
/// item id, so it cannot be verified without naming the item it covers.
/// </summary>
public interface ITrashRestoreAuthorityVerifier
{
    bool Verify(TrashItemAuthorityReceipt r, ProgressBoard.Core.Identity.TenantId tenant, ProgressBoard.Core.Identity.ResourceId project, DateTimeOffset now);
    bool Verify(TrashParentAuthorityReceipt r, ProgressBoard.Core.Identity.TenantId tenant, ProgressBoard.Core.Identity.ResourceId project, DateTimeOffset now);
    bool Verify(TrashRestorePolicyReceipt r, ProgressBoard.Core.Identity.TenantId tenant, DateTimeOffset now);
    bool Verify(HiddenTrashRecordAuthorityReceipt r, ProgressBoard.Core.Identity.TenantId tenant, ProgressBoard.Core.Identity.ResourceId project, ProgressBoard.Core.Identity.ResourceId item, DateTimeOffset now);
}

/// <summary>
/// expectedVersionNumber is a long passed together with the existing file id, so each reservation
/// request names both the file and the version number the caller expects. The same key type is
/// later handed to IStageProjectFileAtomicRepository.StageAsync.
/// </summary>
public interface IFileVersionIdAllocator
{
    Task<FileVersionReservation> ReserveAsync(
        FileVersionReservationKey key,
        ProgressBoard.Core.Identity.ResourceId existingFileId,
        long expectedVersionNumber,
        CancellationToken ct
    );
}

/// <summary>
/// The retention period comes with each reservation request rather than being a fixed property of
/// the store contract.
/// </summary>
public interface ITrashRecordReservationStore
{
    Task<TrashRecordReservation> ReserveAsync(
        TrashRecordReservationKey key,
        TimeSpan retentionPeriod,
        CancellationToken ct
    );
}

/// <summary>
/// Takes the reservation key, the new version and the existing-file receipt in one call, so the
/// staged version and its authority evidence reach the store together.
/// </summary>
public interface IStageProjectFileAtomicRepository
{
    Task<StageFileStoreReceipt> StageAsync(
        FileVersionReservationKey key,
        ProgressBoard.Domain.File.NonDestructiveFileVersion version,
        ExistingFileAuthorityReceipt existing,
        CancellationToken ct);
}

/// <summary>
/// Takes a caller string key plus an intent fingerprint instead of a typed reservation key; the
/// store receives both strings with the publication in one call.
/// </summary>
public interface IProjectFilePublicationAtomicRepository
{
    Task<PublishFileStoreReceipt> PublishAsync(
        string idempotencyKey,
        string intentFingerprint,
        ProgressBoard.Domain.File.ProjectFilePublication publication,
        CancellationToken ct
    );
}

/// <summary>
/// Takes the same string key and fingerprint pair as publication, together with the request and a
/// HiddenTrashRecord that the caller has already built.
/// </summary>
public interface IHiddenTrashAtomicRepository
{
    Task<TrashRestoreStoreReceipt> ExecuteAsync(
        string idempotencyKey,
        string intentFingerprint,
        TrashRestoreProjectItemRequest request,
        ProgressBoard.Domain.File.HiddenTrashRecord newRecord,
        CancellationToken ct);
}

/// <summary>
/// The caller passes serverNow and leaseDuration, so the lease timing reaches the store as
/// arguments along with the request.
/// </summary>
public interface IProjectFileEditLeaseAtomicStore
{
    Task<FileEditLeaseStoreReceipt> ExecuteAsync(
        string idempotencyKey,
        string intentFingerprint,
        ManageProjectFileEditLeaseRequest request,
        DateTimeOffset serverNow,
        TimeSpan leaseDuration,
        CancellationToken ct);
}

/// <summary>
/// ReadNormalAsync and ReadTrashAsync share one signature, scoped by tenant, project and acting
/// user. Each returns a read-only list of HiddenTrashQueryItem.
/// </summary>
public interface IHiddenTrashProjectionReader
{
    Task<IReadOnlyList<HiddenTrashQueryItem>> ReadNormalAsync(
        ProgressBoard.Core.Identity.TenantId tenant,
        ProgressBoard.Core.Identity.ResourceId project,
        ProgressBoard.Core.Identity.UserId actor,
        CancellationToken ct);
    Task<IReadOnlyList<HiddenTrashQueryItem>> ReadTrashAsync(
        ProgressBoard.Core.Identity.TenantId tenant,
        ProgressBoard.Core.Identity.ResourceId project,
        ProgressBoard.Core.Identity.UserId actor,
        CancellationToken ct);
}
