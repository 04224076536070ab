/*
 * Declares the folder creation contracts: a verifier for parent and major folder receipts at a
 * time the caller gives, a node id reservation port, and an atomic create. The create takes the
 * same FolderNodeReservationKey together with the new node. Reservation outcomes have no
 * Unavailable member, while store outcomes do.
 */
namespace ProgressBoard.Application.Folder;

public enum ProjectFolderStoreOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable
}

public enum FolderNodeReservationOutcome
{
    Committed,
    Replayed,
    Conflict
}

public interface IProjectFolderReceiptVerifier
{
    bool Verify(
        ParentFolderAuthorityReceipt receipt,
        ProgressBoard.Core.Identity.TenantId tenant,
        ProgressBoard.Core.Identity.ResourceId project,
        DateTimeOffset now);

    bool Verify(
        MajorFolderAuthorityReceipt receipt,
        ProgressBoard.Core.Identity.TenantId tenant,
        ProgressBoard.Core.Identity.ResourceId project,
        DateTimeOffset now);
}

/// <summary>
/// Takes only a cancellation token, so the actor context comes from the implementation rather than
/// from arguments.
/// </summary>
public interface INewProjectActorContextProvider
{
    ValueTask<NewProjectActorResolution> ReauthorizeAsync(CancellationToken cancellationToken);
}

public interface IFolderNodeIdAllocator
{
    Task<FolderNodeReservation> ReserveAsync(
        FolderNodeReservationKey key,
        CancellationToken ct
    );
}

public interface IProjectFolderAtomicRepository
{
    Task<ProjectFolderStoreReceipt> CreateAsync(
        FolderNodeReservationKey key,
        ProgressBoard.Domain.Folder.ProjectFolderNode node,
        CancellationToken ct
    );
}
