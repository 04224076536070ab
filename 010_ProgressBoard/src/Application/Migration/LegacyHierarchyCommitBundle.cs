/*
 * Groups a base migration commit envelope with its hierarchy graph, preparation operation id and
 * combined fingerprint, and defines unavailable and cancelled binding results, each carrying a
 * code and message.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

internal sealed record LegacyHierarchyCommitBundle(
    LegacyMigrationCommitEnvelope BaseEnvelope,
    LegacyHierarchyGraph HierarchyGraph,
    OperationId HierarchyPreparationOperationId,
    string CombinedFingerprint);

public sealed record LegacyHierarchyCommitBindingUnavailable(
    string Code,
    string SafeMessage) : LegacyHierarchyCommitBindingResult;

public sealed record LegacyHierarchyCommitBindingCancelled(
    string Code,
    string SafeMessage) : LegacyHierarchyCommitBindingResult;
