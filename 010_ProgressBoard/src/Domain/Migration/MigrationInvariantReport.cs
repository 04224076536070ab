/*
 * Summarises how source entries were classified during a migration and decides whether the run may
 * be committed.
 */
namespace ProgressBoard.Domain.Migration;

public sealed record MigrationInvariantReport(
    int SourceEntryCount,
    int MappedCount,
    int ExplicitlyExcludedCount,
    int QuarantinedCount,
    int UnclassifiedCount,
    int DuplicateTargetIdCount,
    int OrphanReferenceCount,
    int ValueHashMismatchCount,
    IReadOnlyList<CollectionInvariantCount> Collections)
{
    /// <summary>
    /// Counts must balance overall and per collection: 10 sources = 7 mapped + 2 excluded + 1
    /// quarantined passes; an empty Collections list passes that check.
    /// </summary>
    public bool CanCommit =>
        SourceEntryCount == MappedCount + ExplicitlyExcludedCount + QuarantinedCount &&
        UnclassifiedCount == 0 &&
        DuplicateTargetIdCount == 0 &&
        OrphanReferenceCount == 0 &&
        ValueHashMismatchCount == 0 &&
        Collections.All(x =>
            x.SourceCount ==
            x.MappedCount +
            x.ExplicitlyExcludedCount +
            x.QuarantinedCount);
}
