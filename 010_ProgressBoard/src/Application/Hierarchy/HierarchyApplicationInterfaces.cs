/*
 * Declares the ports for creating major and middle nodes and for middle responsibility
 * assignments. Each flow has an authority source, a verifier, a reservation store with a typed
 * key, and an atomic repository that runs with that key and can read the stored receipt back
 * through FindAsync. The create store outcomes add LimitExceeded to Committed, Replayed, Conflict
 * and Unavailable, while the reservation outcomes stop at Conflict.
 * IHierarchyNavigationCallObserver stands apart as a pair of notifications that take no arguments.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Hierarchy;

namespace ProgressBoard.Application.Hierarchy;

public enum MajorIdReservationOutcome { Committed, Replayed, Conflict }
/// <summary>
/// LimitExceeded appears only in the two create store outcomes, not in the reservation or
/// assignment outcomes.
/// </summary>
public enum CreateMajorStoreOutcome { Committed, Replayed, Conflict, LimitExceeded, Unavailable }
public enum MiddleIdReservationOutcome { Committed, Replayed, Conflict }
public enum CreateMiddleStoreOutcome { Committed, Replayed, Conflict, LimitExceeded, Unavailable }
/// <summary>
/// MiddleAssignmentCommand names three actions, while MiddleAssignmentPriorState lists just two
/// prior states, None and Proposed.
/// </summary>
public enum MiddleAssignmentCommand { Propose, Accept, Reject }
public enum MiddleAssignmentPriorState { None, Proposed }
public enum MiddleAssignmentReservationOutcome { Committed, Replayed, Conflict }
public enum MiddleAssignmentStoreOutcome { Committed, Replayed, Conflict, Unavailable }

/// <summary>
/// The MiddleAssignmentAuthorityReceipt pattern repeats here: the MajorProjectAuthorityReceipt this
/// returns is the type IMajorCreationAuthorityVerifier checks and
/// IMajorAtomicRepository.CreateAsync takes.
/// </summary>
public interface IMajorProjectAuthoritySource
{
    Task<MajorProjectAuthorityReceipt> ReadAsync(TenantId tenantId, ResourceId projectId, CancellationToken ct);
}
public interface IMajorCreationAuthorityVerifier
{
    bool Verify(MajorProjectAuthorityReceipt r, TenantId tenant, ResourceId project, DateTimeOffset now);
    /// <summary>
    /// The published master receipt is checked per tenant only, with no project.
    /// </summary>
    bool Verify(PublishedMajorMasterReceipt r, TenantId tenant, DateTimeOffset now);
}
public interface IMajorIdReservationStore
{
    Task<MajorIdReservation> ReserveAsync(MajorIdReservationKey key, CancellationToken ct);
}
public interface IMajorAtomicRepository
{
    /// <summary>
    /// Takes the reservation key, the built aggregate and the authority receipt in one call; the
    /// same key type is what FindAsync looks up.
    /// </summary>
    Task<CreateMajorStoreReceipt> CreateAsync(MajorIdReservationKey key, MajorAggregate major, MajorProjectAuthorityReceipt authority, CancellationToken ct);
    /// <summary>
    /// Returns the receipt stored under the key's tenant, actor, command and operation id, whatever
    /// its intent, or null when that operation was never stored.
    /// </summary>
    Task<CreateMajorStoreReceipt?> FindAsync(MajorIdReservationKey key, CancellationToken ct);
}
/// <summary>
/// Unlike the major source, this read is scoped to a specific major as well as to the project.
/// </summary>
public interface IMiddleParentAuthoritySource
{
    Task<MiddleParentAuthorityReceipt> ReadAsync(TenantId tenant, ResourceId project, ResourceId major, CancellationToken ct);
}
public interface IMiddleCreationAuthorityVerifier
{
    bool Verify(MiddleParentAuthorityReceipt r, TenantId t, ResourceId p, ResourceId m, DateTimeOffset n);
    bool Verify(PublishedMiddleMasterReceipt r, TenantId t, DateTimeOffset n);
}
public interface IMiddleIdReservationStore
{
    Task<MiddleIdReservation> ReserveAsync(MiddleIdReservationKey key, CancellationToken ct);
}
public interface IMiddleAtomicRepository
{
    Task<CreateMiddleStoreReceipt> CreateAsync(MiddleIdReservationKey key, MiddleAggregate middle, MiddleParentAuthorityReceipt authority, CancellationToken ct);
    /// <summary>
    /// Returns the receipt stored under the key's tenant, actor, command and operation id, whatever
    /// its intent, or null when that operation was never stored.
    /// </summary>
    Task<CreateMiddleStoreReceipt?> FindAsync(MiddleIdReservationKey key, CancellationToken ct);
}
public interface IMiddleAssignmentAuthoritySource
{
    Task<MiddleAssignmentAuthorityReceipt> ReadAsync(TenantId t, ResourceId p, ResourceId m, CancellationToken ct);
}
public interface IMiddleAssignmentVerifier
{
    bool Verify(MiddleAssignmentAuthorityReceipt r, TenantId t, ResourceId p, ResourceId m, DateTimeOffset n);
    /// <summary>
    /// The member receipt overload is the only check here that is bound to a UserId rather than to
    /// a middle id.
    /// </summary>
    bool Verify(MiddleAssignmentMemberReceipt r, TenantId t, ResourceId p, UserId u, DateTimeOffset n);
    bool Verify(MiddleAssignmentReceipt r, TenantId t, ResourceId p, ResourceId m, DateTimeOffset n);
}
public interface IMiddleAssignmentReservationStore
{
    Task<MiddleAssignmentReservation> ReserveAsync(MiddleAssignmentReservationKey key, CancellationToken ct);
}
public interface IMiddleAssignmentAtomicRepository
{
    /// <summary>
    /// Receives the request, the built proposal and a now supplied by the caller, so the store
    /// works from the caller's instant.
    /// </summary>
    Task<MiddleAssignmentStoreReceipt> ExecuteAsync(MiddleAssignmentReservationKey key, MiddleResponsibilityAssignmentRequest request,
        MiddleResponsibilityAssignment proposal, DateTimeOffset now, CancellationToken ct);
    /// <summary>
    /// Returns the receipt stored under the key's tenant, actor, command and operation, whatever its
    /// intent, or null when that operation was never stored.
    /// </summary>
    Task<MiddleAssignmentStoreReceipt?> FindAsync(MiddleAssignmentReservationKey key, CancellationToken ct);
}
/// <summary>
/// Two void notifications with no arguments, one for each hierarchy level; an implementation learns
/// only that a call happened.
/// </summary>
public interface IHierarchyNavigationCallObserver
{
    void MajorCalled();
    void MiddleCalled();
}
