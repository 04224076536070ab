/*
 * Declares the legacy migration ports. These cover reading source authority through a file system
 * lease, target authority snapshots, dry-run and execution-authorization audit writers, and plan
 * and preparation evidence stores. They also cover protection evidence and grants, an atomic
 * commit with a status reader, and the classifier, hasher and id allocator applied to legacy data.
 * The outcome enums follow the Committed, Replayed, Conflict, Unavailable pattern; the commit
 * store adds ValidationFailed, and commit status adds InProgress and NotCommittedConfirmed.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public enum LegacyMigrationAtomicCommitStoreOutcome { Committed, Replayed, ValidationFailed, Conflict, Unavailable }
public enum LegacyMigrationAuditOutcome { Committed, Replayed, Conflict, Unavailable }
public enum LegacyMigrationCommitStatusKind { Committed, InProgress, NotCommittedConfirmed, Conflict, Unavailable }
public enum LegacyMigrationDryRunAuditCategory { Ready, Blocked, ValidationFailed, AuthorityUnavailable, Cancelled, AuditConflict, InternalFailure }
public enum LegacyMigrationExecutionAuthorizationAuditOutcome { Committed, Replayed, Conflict, Unavailable }
public enum LegacyMigrationPreparationEvidenceStoreOutcome { Committed, Replayed, Conflict, Unavailable }
public enum LegacyMigrationProtectedSurface { MainDatabase, Wal, Journal, Temp, Backup }
public enum LegacyMigrationSourceAuthorityStatus { Ready, Cancelled, Missing, Duplicate, ReparsePoint, RootEscape, Oversize, InvalidUtf8, ChangedDuringRead, Unavailable }
public enum LegacySourceRootKind { BoardData, ProgressStepSettings }
public enum LegacySourceTokenDispositionKind { Mapped, ExplicitlyExcluded, Quarantined }
public enum LegacyTokenClassification { Registered, Unknown }

public interface ILegacyMigrationSourceAuthorityReader
{
    ValueTask<LegacyMigrationSourceAuthorityResult> ReadAsync(CancellationToken cancellationToken);
}
public interface ILegacyMigrationSourceFileSystem
{
    /// <summary>
    /// Takes a configured absolute path and returns a lease that implements IAsyncDisposable, so it
    /// has to be disposed asynchronously, for example with await using.
    /// </summary>
    ValueTask<ILegacyMigrationSourceReadLease> OpenReadAsync(string configuredAbsolutePath, CancellationToken cancellationToken);
}
/// <summary>
/// InitialStamp and GetCurrentStampAsync give two stamps of the same handle that a caller can
/// compare around a read. ReadAllBytesAsync takes a maximumBytes limit and returns the content as a
/// single byte array.
/// </summary>
public interface ILegacyMigrationSourceReadLease : IAsyncDisposable
{
    LegacyMigrationSourceHandleStamp InitialStamp { get; }
    ValueTask<byte[]> ReadAllBytesAsync(long maximumBytes, CancellationToken cancellationToken);
    ValueTask<LegacyMigrationSourceHandleStamp> GetCurrentStampAsync(CancellationToken cancellationToken);
}
public interface ILegacyMigrationTargetAuthorityReader
{
    Task<LegacyMigrationTargetAuthoritySnapshot> ReadAsync(TenantId tenantId, ResourceId projectId, CancellationToken cancellationToken);
}
public interface ILegacyMigrationDryRunAuditWriter
{
    Task<LegacyMigrationDryRunAuditReceipt> AppendAsync(LegacyMigrationDryRunAuditEvent auditEvent, CancellationToken cancellationToken);
}
public interface ILegacyMigrationExecutionAuthorizationAuditWriter
{
    Task<LegacyMigrationExecutionAuthorizationAuditReceipt> AppendAsync(
        LegacyMigrationExecutionAuthorizationIdempotencyKey key,
        LegacyMigrationExecutionAuthorizationAuditEvent auditEvent,
        CancellationToken cancellationToken);
}
/// <summary>
/// The only synchronous store in this group. GetOrCreate takes the plan key and a factory; because
/// the factory is a Func, a plan is built only when the store invokes it.
/// </summary>
public interface ILegacyMigrationPlanStore
{
    LegacyMigrationPlan GetOrCreate(
        string planKey,
        Func<LegacyMigrationPlan> createPlan,
        CancellationToken cancellationToken);
}
public interface ILegacyMigrationPreparationEvidenceStore
{
    Task<LegacyMigrationPreparationEvidenceStoreResult> PutAsync(LegacyMigrationPreparationEvidenceIdempotencyKey key, LegacyMigrationPreparationEvidence evidence, CancellationToken cancellationToken);
    /// <summary>
    /// GetAsync takes the tenant and project as well as the evidence id, so every lookup names all
    /// three.
    /// </summary>
    Task<LegacyMigrationPreparationEvidence> GetAsync(ResourceId evidenceId, TenantId tenantId, ResourceId projectId, CancellationToken cancellationToken);
}
public interface ILegacyMigrationProtectionCandidate
{
    ValueTask<LegacyMigrationProtectionEvidence> CollectEvidenceAsync(LegacyMigrationProtectionProbeContext context, CancellationToken cancellationToken);
}
public interface ILegacyMigrationStagingAuthorityProvider
{
    /// <summary>
    /// Acquires a grant for an active session and a project scope. The grant is IAsyncDisposable,
    /// exposes its protection receipt, and is where the runtime store ports are created.
    /// </summary>
    ValueTask<ILegacyMigrationProtectedStoreGrant> AcquireAsync(ActiveSession session, ResourceKey projectScope, CancellationToken cancellationToken);
}
public interface ILegacyMigrationProtectedStoreGrant : IAsyncDisposable
{
    LegacyMigrationProtectionReceipt Receipt { get; }
    LegacyMigrationRuntimeStorePorts CreateStorePorts();
}
/// <summary>
/// Has the same shape as ILegacyHierarchyAtomicCommitStore: a typed key and a payload go in and a
/// receipt comes out, and its status reader likewise takes an outcome-unknown token.
/// </summary>
public interface ILegacyMigrationAtomicCommitStore
{
    Task<LegacyMigrationAtomicCommitStoreReceipt> CommitAsync(LegacyMigrationAtomicCommitKey key, LegacyMigrationAtomicCommitPayload payload, CancellationToken cancellationToken);
}
public interface ILegacyMigrationCommitStatusReader
{
    Task<LegacyMigrationCommitStatus> ReadAsync(LegacyMigrationOutcomeUnknownToken token, CancellationToken cancellationToken);
}
public interface ILegacyEntityClassifier
{
    /// <summary>
    /// Takes the collection name and the legacy key as plain strings and returns the classification
    /// synchronously.
    /// </summary>
    LegacyEntityClassification Classify(string collectionName, string legacyKey);
}
public interface ILegacySourceManifestHasher
{
    string Compute(LegacyProjectSnapshot snapshot);
}
public interface ILegacyTargetIdAllocator
{
    /// <summary>
    /// Returns a Guid for a legacy identity synchronously, with no cancellation token.
    /// </summary>
    Guid Allocate(LegacyEntityIdentity identity);
}
