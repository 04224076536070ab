/*
 * Keeps, for each tenant and package target, a floor of accepted trust snapshots and refuses
 * candidates that would move it backwards. The floor has two axes, keyset and revocation, and each
 * axis is a version number plus a content hash. The coordinator reads the stored floor row, checks
 * its receipt hash and scope against the acceptance context, and compares each axis. It then
 * returns idempotent evidence without writing, rejects the candidate as a replay, or asks the
 * repository to compare-and-append a row keyed on the previous floor entity version. Rows and
 * evidence carry hashes computed over their other fields, and the result types reject any
 * combination of fields outside a few fixed shapes.
 */
using AltaRo;

namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// Describes what a floor row must belong to (tenant and target). It also carries the operation id
/// that an appended row must record as its advance operation id, and the context hash that is
/// copied into evidence.
/// </summary>
internal sealed class VerifiedPackageAcceptanceContext
{
    private VerifiedPackageAcceptanceContext(
        string expectedTenantId,
        PackageTarget expectedTarget,
        string activationOperationId,
        string acceptanceContextHash)
    {
        // All four values are checked together, and a single ArgumentException is thrown without
        // saying which one failed.
        if (!TrustFloorValidation.IsIdentifier(expectedTenantId)
            || !TrustFloorValidation.IsTarget(expectedTarget)
            || !TrustFloorValidation.IsIdentifier(activationOperationId)
            || !NwsMarkdownCanonicalizer.IsUpperSha256(acceptanceContextHash))
        {
            throw new ArgumentException("Verified package acceptance context is invalid.");
        }

        ExpectedTenantId = expectedTenantId;
        // Builds a new PackageTarget from the target's two fields instead of keeping the instance
        // that was passed in.
        ExpectedTarget = new PackageTarget(expectedTarget.TargetId, expectedTarget.TargetKind);
        ActivationOperationId = activationOperationId;
        AcceptanceContextHash = acceptanceContextHash;
    }

    internal string ExpectedTenantId { get; }

    internal PackageTarget ExpectedTarget { get; }

    internal string ActivationOperationId { get; }

    internal string AcceptanceContextHash { get; }
}

/// <summary>
/// The keyset and revocation positions a caller asks to raise the floor to, already validated so
/// the coordinator can compare them directly.
/// </summary>
internal sealed class TrustFloorSnapshotCandidate
{
    private TrustFloorSnapshotCandidate(
        ulong keysetVersion,
        string keysetContentHash,
        ulong revocationVersion,
        string revocationContentHash)
    {
        // A version of zero is rejected on both axes, so any accepted candidate has versions of at
        // least 1.
        if (keysetVersion == 0
            || revocationVersion == 0
            || !NwsMarkdownCanonicalizer.IsUpperSha256(keysetContentHash)
            || !NwsMarkdownCanonicalizer.IsUpperSha256(revocationContentHash))
        {
            throw new ArgumentException("Trust snapshot floor candidate is invalid.");
        }

        KeysetVersion = keysetVersion;
        KeysetContentHash = keysetContentHash;
        RevocationVersion = revocationVersion;
        RevocationContentHash = revocationContentHash;
    }

    internal ulong KeysetVersion { get; }

    internal string KeysetContentHash { get; }

    internal ulong RevocationVersion { get; }

    internal string RevocationContentHash { get; }

    /// <summary>
    /// Throws ArgumentNullException for a null argument; otherwise the private constructor
    /// validates the copied values and throws ArgumentException if a version is zero or a hash
    /// fails IsUpperSha256.
    /// </summary>
    internal static TrustFloorSnapshotCandidate FromVerifiedSnapshots(
        VerifiedTrustSnapshots snapshots)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        return new TrustFloorSnapshotCandidate(
            snapshots.KeysetVersion,
            snapshots.KeysetContentHash,
            snapshots.RevocationVersion,
            snapshots.RevocationContentHash);
    }
}

/// <summary>
/// One persisted floor row, sealed by a receipt hash over its other fields. The constructor does no
/// checks, so instances come only from FromCommittedAppend and RestoreVerified, and both of these
/// validate first.
/// </summary>
internal sealed class PersistedTrustSnapshotFloorReceiptRow
{
    private PersistedTrustSnapshotFloorReceiptRow(
        string tenantId,
        PackageTargetKind targetKind,
        string targetId,
        ulong acceptedKeysetVersion,
        string acceptedKeysetContentHash,
        ulong acceptedRevocationVersion,
        string acceptedRevocationContentHash,
        ulong floorEntityVersion,
        string floorEventHash,
        string advanceOperationId,
        string persistentFloorReceiptHash)
    {
        TenantId = tenantId;
        TargetKind = targetKind;
        TargetId = targetId;
        AcceptedKeysetVersion = acceptedKeysetVersion;
        AcceptedKeysetContentHash = acceptedKeysetContentHash;
        AcceptedRevocationVersion = acceptedRevocationVersion;
        AcceptedRevocationContentHash = acceptedRevocationContentHash;
        FloorEntityVersion = floorEntityVersion;
        FloorEventHash = floorEventHash;
        AdvanceOperationId = advanceOperationId;
        PersistentFloorReceiptHash = persistentFloorReceiptHash;
    }

    internal string TenantId { get; }

    internal PackageTargetKind TargetKind { get; }

    internal string TargetId { get; }

    internal ulong AcceptedKeysetVersion { get; }

    internal string AcceptedKeysetContentHash { get; }

    internal ulong AcceptedRevocationVersion { get; }

    internal string AcceptedRevocationContentHash { get; }

    internal ulong FloorEntityVersion { get; }

    internal string FloorEventHash { get; }

    internal string AdvanceOperationId { get; }

    internal string PersistentFloorReceiptHash { get; }

    internal static PersistedTrustSnapshotFloorReceiptRow FromCommittedAppend(
        string tenantId,
        PackageTargetKind targetKind,
        string targetId,
        ulong acceptedKeysetVersion,
        string acceptedKeysetContentHash,
        ulong acceptedRevocationVersion,
        string acceptedRevocationContentHash,
        ulong floorEntityVersion,
        string floorEventHash,
        string advanceOperationId)
    {
        // Validation runs before any hashing, so a bad field throws ArgumentException and
        // ComputePersistentFloorReceiptHash never sees it.
        ValidateFields(
            tenantId,
            targetKind,
            targetId,
            acceptedKeysetVersion,
            acceptedKeysetContentHash,
            acceptedRevocationVersion,
            acceptedRevocationContentHash,
            floorEntityVersion,
            floorEventHash,
            advanceOperationId);

        // A first row is built with string.Empty in the hash field and passed to
        // ComputePersistentFloorReceiptHash. The row that is returned is identical except that it
        // carries the computed hash.
        var unsigned = new PersistedTrustSnapshotFloorReceiptRow(
            tenantId,
            targetKind,
            targetId,
            acceptedKeysetVersion,
            acceptedKeysetContentHash,
            acceptedRevocationVersion,
            acceptedRevocationContentHash,
            floorEntityVersion,
            floorEventHash,
            advanceOperationId,
            string.Empty);
        var receiptHash = TrustFloorCanonicalizer.ComputePersistentFloorReceiptHash(unsigned);
        return new PersistedTrustSnapshotFloorReceiptRow(
            tenantId,
            targetKind,
            targetId,
            acceptedKeysetVersion,
            acceptedKeysetContentHash,
            acceptedRevocationVersion,
            acceptedRevocationContentHash,
            floorEntityVersion,
            floorEventHash,
            advanceOperationId,
            receiptHash);
    }

    /// <summary>
    /// Rebuilds a row from stored values by recomputing its receipt, and accepts the row only when
    /// the stored hash agrees with the recomputed one.
    /// </summary>
    internal static PersistedTrustSnapshotFloorReceiptRow RestoreVerified(
        string tenantId,
        PackageTargetKind targetKind,
        string targetId,
        ulong acceptedKeysetVersion,
        string acceptedKeysetContentHash,
        ulong acceptedRevocationVersion,
        string acceptedRevocationContentHash,
        ulong floorEntityVersion,
        string floorEventHash,
        string advanceOperationId,
        string persistentFloorReceiptHash)
    {
        // Going through FromCommittedAppend repeats the field validation and recomputes the hash
        // from the stored fields, so the supplied hash is never trusted on its own.
        var restored = FromCommittedAppend(
            tenantId,
            targetKind,
            targetId,
            acceptedKeysetVersion,
            acceptedKeysetContentHash,
            acceptedRevocationVersion,
            acceptedRevocationContentHash,
            floorEntityVersion,
            floorEventHash,
            advanceOperationId);
        // A mismatch throws ArgumentException naming persistentFloorReceiptHash. On a match the
        // returned row carries the recomputed hash, which HashEquals judged equal to the supplied
        // one.
        if (!TrustFloorCanonicalizer.HashEquals(
                restored.PersistentFloorReceiptHash,
                persistentFloorReceiptHash))
        {
            throw new ArgumentException(
                "Persistent floor receipt hash is invalid.",
                nameof(persistentFloorReceiptHash));
        }

        return restored;
    }

    /// <summary>
    /// Recomputes the receipt from the row's current fields and compares it with the stored hash.
    /// The coordinator relies on this before it treats a stored or returned row as genuine.
    /// </summary>
    internal bool HasValidReceipt()
    {
        return TrustFloorCanonicalizer.HashEquals(
            PersistentFloorReceiptHash,
            TrustFloorCanonicalizer.ComputePersistentFloorReceiptHash(this));
    }

    /// <summary>
    /// Every numeric field must be nonzero. A floor entity version of zero is never valid for a
    /// row, which fits the coordinator's rule that the first appended row is expected to have
    /// version 1.
    /// </summary>
    private static void ValidateFields(
        string tenantId,
        PackageTargetKind targetKind,
        string targetId,
        ulong acceptedKeysetVersion,
        string acceptedKeysetContentHash,
        ulong acceptedRevocationVersion,
        string acceptedRevocationContentHash,
        ulong floorEntityVersion,
        string floorEventHash,
        string advanceOperationId)
    {
        if (!TrustFloorValidation.IsIdentifier(tenantId)
            || !TrustFloorValidation.IsTarget(new PackageTarget(targetId, targetKind))
            || acceptedKeysetVersion == 0
            || acceptedRevocationVersion == 0
            || floorEntityVersion == 0
            || !NwsMarkdownCanonicalizer.IsUpperSha256(acceptedKeysetContentHash)
            || !NwsMarkdownCanonicalizer.IsUpperSha256(acceptedRevocationContentHash)
            || !NwsMarkdownCanonicalizer.IsUpperSha256(floorEventHash)
            || !TrustFloorValidation.IsIdentifier(advanceOperationId))
        {
            throw new ArgumentException("Persistent trust floor fields are invalid.");
        }
    }
}

/// <summary>
/// Proof that a candidate was accepted. It joins the floor row's accepted positions and receipt
/// with the acceptance context, and is sealed by its own evidence hash.
/// </summary>
internal sealed class VerifiedTrustSnapshotAcceptanceEvidence
{
    private VerifiedTrustSnapshotAcceptanceEvidence(
        PersistedTrustSnapshotFloorReceiptRow floor,
        VerifiedPackageAcceptanceContext context,
        string snapshotAcceptanceEvidenceHash)
    {
        // Tenant and target come from the context, not from the row. FromPersistedFloor only
        // reaches this point after checking that the two agree.
        ExpectedTenantId = context.ExpectedTenantId;
        ExpectedTargetKind = context.ExpectedTarget.TargetKind;
        ExpectedTargetId = context.ExpectedTarget.TargetId;
        AcceptedKeysetVersion = floor.AcceptedKeysetVersion;
        AcceptedKeysetContentHash = floor.AcceptedKeysetContentHash;
        AcceptedRevocationVersion = floor.AcceptedRevocationVersion;
        AcceptedRevocationContentHash = floor.AcceptedRevocationContentHash;
        FloorEntityVersion = floor.FloorEntityVersion;
        FloorEventHash = floor.FloorEventHash;
        PersistentFloorReceiptHash = floor.PersistentFloorReceiptHash;
        AcceptanceContextHash = context.AcceptanceContextHash;
        ActivationOperationId = context.ActivationOperationId;
        SnapshotAcceptanceEvidenceHash = snapshotAcceptanceEvidenceHash;
    }

    internal string ExpectedTenantId { get; }

    internal PackageTargetKind ExpectedTargetKind { get; }

    internal string ExpectedTargetId { get; }

    internal ulong AcceptedKeysetVersion { get; }

    internal string AcceptedKeysetContentHash { get; }

    internal ulong AcceptedRevocationVersion { get; }

    internal string AcceptedRevocationContentHash { get; }

    internal ulong FloorEntityVersion { get; }

    internal string FloorEventHash { get; }

    internal string PersistentFloorReceiptHash { get; }

    internal string AcceptanceContextHash { get; }

    internal string ActivationOperationId { get; }

    internal string SnapshotAcceptanceEvidenceHash { get; }

    /// <summary>
    /// Throws ArgumentNullException for null inputs. The coordinator only calls this after
    /// MatchesScopeAndReceipt has passed.
    /// </summary>
    internal static VerifiedTrustSnapshotAcceptanceEvidence FromPersistedFloor(
        PersistedTrustSnapshotFloorReceiptRow floor,
        VerifiedPackageAcceptanceContext context)
    {
        ArgumentNullException.ThrowIfNull(floor);
        ArgumentNullException.ThrowIfNull(context);

        // Repeats the receipt and scope checks so a direct caller cannot build evidence from a row
        // with a bad receipt or one belonging to another tenant or target. Either case throws
        // ArgumentException.
        if (!floor.HasValidReceipt()
            || floor.TenantId != context.ExpectedTenantId
            || floor.TargetKind != context.ExpectedTarget.TargetKind
            || floor.TargetId != context.ExpectedTarget.TargetId)
        {
            throw new ArgumentException("Floor and acceptance context do not match.");
        }

        // Same sealing pattern as the floor row: the hash is computed from an instance whose
        // evidence hash is string.Empty, then a second instance is built carrying that hash.
        var unsigned = new VerifiedTrustSnapshotAcceptanceEvidence(
            floor,
            context,
            string.Empty);
        var evidenceHash = TrustFloorCanonicalizer.ComputeAcceptanceEvidenceHash(unsigned);
        return new VerifiedTrustSnapshotAcceptanceEvidence(floor, context, evidenceHash);
    }
}

/// <summary>
/// Request for the repository to append a new floor row only if the current floor entity version
/// equals ExpectedFloorEntityVersion.
/// </summary>
internal sealed class TrustFloorCompareAppendCommand
{
    internal TrustFloorCompareAppendCommand(
        string tenantId,
        PackageTarget target,
        ulong expectedFloorEntityVersion,
        TrustFloorSnapshotCandidate candidate,
        string advanceOperationId)
    {
        // The identifier and target checks run before the candidate null check, so invalid
        // identifiers throw ArgumentException even when the candidate is also null.
        if (!TrustFloorValidation.IsIdentifier(tenantId)
            || !TrustFloorValidation.IsTarget(target)
            || !TrustFloorValidation.IsIdentifier(advanceOperationId))
        {
            throw new ArgumentException("Trust floor compare-and-append command is invalid.");
        }

        ArgumentNullException.ThrowIfNull(candidate);
        TenantId = tenantId;
        Target = new PackageTarget(target.TargetId, target.TargetKind);
        // ExpectedFloorEntityVersion is not validated. The coordinator passes 0 when no row is
        // stored and the stored row's version otherwise.
        ExpectedFloorEntityVersion = expectedFloorEntityVersion;
        Candidate = candidate;
        AdvanceOperationId = advanceOperationId;
    }

    internal string TenantId { get; }

    internal PackageTarget Target { get; }

    internal ulong ExpectedFloorEntityVersion { get; }

    internal TrustFloorSnapshotCandidate Candidate { get; }

    internal string AdvanceOperationId { get; }
}

/// <summary>
/// Repository answer to a compare-and-append: either an applied row with no failure, or a Conflict
/// or OutcomeUnknown failure with no row.
/// </summary>
internal sealed class TrustFloorCompareAppendResult
{
    private TrustFloorCompareAppendResult(
        PackageActivationFailureOutcome? failureOutcome,
        PersistedTrustSnapshotFloorReceiptRow? persistedRow)
    {
        // The 'is ... or ...' pattern applies to failureOutcome alone, so terminal needs a null
        // row and one of the two listed outcomes. A Conflict that also carries a row matches
        // neither shape and throws.
        var applied = failureOutcome is null && persistedRow is not null;
        var terminal = persistedRow is null
            && failureOutcome is PackageActivationFailureOutcome.Conflict
                or PackageActivationFailureOutcome.OutcomeUnknown;
        if (!applied && !terminal)
        {
            throw new ArgumentException("Trust floor repository result is invalid.");
        }

        FailureOutcome = failureOutcome;
        PersistedRow = persistedRow;
    }

    internal PackageActivationFailureOutcome? FailureOutcome { get; }

    internal PersistedTrustSnapshotFloorReceiptRow? PersistedRow { get; }

    /// <summary>
    /// Throws ArgumentNullException for a null row before the constructor's shape check runs.
    /// </summary>
    internal static TrustFloorCompareAppendResult Applied(
        PersistedTrustSnapshotFloorReceiptRow persistedRow)
    {
        return new TrustFloorCompareAppendResult(
            failureOutcome: null,
            persistedRow ?? throw new ArgumentNullException(nameof(persistedRow)));
    }

    internal static TrustFloorCompareAppendResult Conflict()
    {
        return new TrustFloorCompareAppendResult(
            PackageActivationFailureOutcome.Conflict,
            persistedRow: null);
    }

    internal static TrustFloorCompareAppendResult OutcomeUnknown()
    {
        return new TrustFloorCompareAppendResult(
            PackageActivationFailureOutcome.OutcomeUnknown,
            persistedRow: null);
    }
}

/// <summary>
/// Outcome of one acceptance attempt. It has one of three shapes: success with evidence, a
/// SnapshotReplayDetected rejection, or a Conflict or OutcomeUnknown reconciliation outcome.
/// </summary>
internal sealed class TrustFloorAcceptanceResult
{
    private TrustFloorAcceptanceResult(
        TrustFloorAcceptanceSuccessOutcome? successOutcome,
        PackageFailureCode? failureCode,
        PackageActivationFailureOutcome? reconciliationOutcome,
        VerifiedTrustSnapshotAcceptanceEvidence? evidence)
    {
        // Enum.IsDefined also rejects a success outcome that is an undefined numeric value cast to
        // the enum type, not only a null one.
        var success = successOutcome is not null
            && Enum.IsDefined(typeof(TrustFloorAcceptanceSuccessOutcome), successOutcome.Value)
            && failureCode is null
            && reconciliationOutcome is null
            && evidence is not null;
        // SnapshotReplayDetected is the only failure code the constructor accepts; any other code
        // throws.
        var rejected = successOutcome is null
            && failureCode is PackageFailureCode.SnapshotReplayDetected
            && reconciliationOutcome is null
            && evidence is null;
        // As in the repository result, the 'or' pattern binds to reconciliationOutcome, so only
        // Conflict or OutcomeUnknown with every other field null is accepted.
        var claimConflict = successOutcome is null
            && failureCode is null
            && evidence is null
            && reconciliationOutcome is PackageActivationFailureOutcome.Conflict
                or PackageActivationFailureOutcome.OutcomeUnknown;
        if (!success && !rejected && !claimConflict)
        {
            throw new ArgumentException("Trust floor acceptance result is invalid.");
        }

        SuccessOutcome = successOutcome;
        FailureCode = failureCode;
        ReconciliationOutcome = reconciliationOutcome;
        Evidence = evidence;
    }

    internal TrustFloorAcceptanceSuccessOutcome? SuccessOutcome { get; }

    internal PackageFailureCode? FailureCode { get; }

    internal PackageActivationFailureOutcome? ReconciliationOutcome { get; }

    internal VerifiedTrustSnapshotAcceptanceEvidence? Evidence { get; }

    /// <summary>
    /// Used when a new floor row was committed. Idempotent below covers the case where the stored
    /// floor already equals the candidate.
    /// </summary>
    internal static TrustFloorAcceptanceResult Advanced(
        VerifiedTrustSnapshotAcceptanceEvidence evidence)
    {
        return new TrustFloorAcceptanceResult(
            TrustFloorAcceptanceSuccessOutcome.Advanced,
            failureCode: null,
            reconciliationOutcome: null,
            evidence ?? throw new ArgumentNullException(nameof(evidence)));
    }

    internal static TrustFloorAcceptanceResult Idempotent(
        VerifiedTrustSnapshotAcceptanceEvidence evidence)
    {
        return new TrustFloorAcceptanceResult(
            TrustFloorAcceptanceSuccessOutcome.Idempotent,
            failureCode: null,
            reconciliationOutcome: null,
            evidence ?? throw new ArgumentNullException(nameof(evidence)));
    }

    internal static TrustFloorAcceptanceResult SnapshotReplayDetected()
    {
        return new TrustFloorAcceptanceResult(
            successOutcome: null,
            PackageFailureCode.SnapshotReplayDetected,
            reconciliationOutcome: null,
            evidence: null);
    }

    internal static TrustFloorAcceptanceResult Conflict()
    {
        return new TrustFloorAcceptanceResult(
            successOutcome: null,
            failureCode: null,
            PackageActivationFailureOutcome.Conflict,
            evidence: null);
    }

    internal static TrustFloorAcceptanceResult OutcomeUnknown()
    {
        return new TrustFloorAcceptanceResult(
            successOutcome: null,
            failureCode: null,
            PackageActivationFailureOutcome.OutcomeUnknown,
            evidence: null);
    }
}

/// <summary>
/// Decides whether a verified snapshot pair may be accepted for a tenant and target, using at most
/// one read and one compare-and-append through the repository per call.
/// </summary>
internal sealed class BrilevioMarkdownTrustFloorCoordinator
{
    private readonly ITrustSnapshotFloorRepository _repository;

    internal BrilevioMarkdownTrustFloorCoordinator(ITrustSnapshotFloorRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>
    /// Not async, so a null or invalid snapshot makes FromVerifiedSnapshots throw directly to the
    /// caller instead of through the returned ValueTask.
    /// </summary>
    internal ValueTask<TrustFloorAcceptanceResult> AcceptAsync(
        VerifiedTrustSnapshots snapshots,
        VerifiedPackageAcceptanceContext context,
        CancellationToken cancellationToken = default)
    {
        return AcceptCoreAsync(
            TrustFloorSnapshotCandidate.FromVerifiedSnapshots(snapshots),
            context,
            cancellationToken);
    }

    /// <summary>
    /// Inside this async method, the null-argument exceptions and the command constructor's
    /// ArgumentException surface through the returned ValueTask.
    /// </summary>
    private async ValueTask<TrustFloorAcceptanceResult> AcceptCoreAsync(
        TrustFloorSnapshotCandidate candidate,
        VerifiedPackageAcceptanceContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(context);

        PersistedTrustSnapshotFloorReceiptRow? stored;
        try
        {
            // Cancellation is rethrown unchanged. Any other read failure becomes OutcomeUnknown
            // because the stored floor cannot be known.
            stored = await _repository.ReadAsync(
                context.ExpectedTenantId,
                context.ExpectedTarget,
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return TrustFloorAcceptanceResult.OutcomeUnknown();
        }

        // A stored row whose receipt fails or whose scope differs from the context is treated as a
        // replay and rejected, rather than being overwritten by an append.
        if (stored is not null && !MatchesScopeAndReceipt(stored, context))
        {
            return TrustFloorAcceptanceResult.SnapshotReplayDetected();
        }

        if (stored is not null)
        {
            // Each axis is compared on its own. For example, a candidate keyset of 6 against a
            // stored 5 gives Advanced, while a revocation of 3 against a stored 3 with the same
            // hash gives Same.
            var keyset = CompareAxis(
                candidate.KeysetVersion,
                candidate.KeysetContentHash,
                stored.AcceptedKeysetVersion,
                stored.AcceptedKeysetContentHash);
            var revocation = CompareAxis(
                candidate.RevocationVersion,
                candidate.RevocationContentHash,
                stored.AcceptedRevocationVersion,
                stored.AcceptedRevocationContentHash);
            // A replay on either axis rejects the whole candidate, even when the other axis
            // advanced. For example, keyset 5 to 6 with revocation 3 to 2 is rejected.
            if (keyset is AxisComparison.Replay || revocation is AxisComparison.Replay)
            {
                return TrustFloorAcceptanceResult.SnapshotReplayDetected();
            }

            // Only Same on both axes skips the write and returns evidence built from the stored
            // row. A mix of Same and Advanced falls through to the append.
            if (keyset is AxisComparison.Same && revocation is AxisComparison.Same)
            {
                return TrustFloorAcceptanceResult.Idempotent(CreateEvidence(stored, context));
            }
        }

        // The expected version 0 stands for an empty floor. The activation operation id becomes
        // the advance operation id that the committed row must echo back.
        var command = new TrustFloorCompareAppendCommand(
            context.ExpectedTenantId,
            context.ExpectedTarget,
            expectedFloorEntityVersion: stored is null ? 0UL : stored.FloorEntityVersion,
            candidate,
            context.ActivationOperationId);

        TrustFloorCompareAppendResult result;
        try
        {
            // Cancellation is rethrown. Any other failure becomes OutcomeUnknown because the
            // append may or may not have been committed.
            result = await _repository.CompareAndAppendAsync(command, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return TrustFloorAcceptanceResult.OutcomeUnknown();
        }

        // A Conflict means the floor entity version moved between the read and the append. It is
        // passed through without a retry.
        if (result.FailureOutcome is PackageActivationFailureOutcome.Conflict)
        {
            return TrustFloorAcceptanceResult.Conflict();
        }

        if (result.FailureOutcome is PackageActivationFailureOutcome.OutcomeUnknown)
        {
            return TrustFloorAcceptanceResult.OutcomeUnknown();
        }

        var persistedRow = result.PersistedRow;
        // An applied result is still checked against what was requested. A row that does not match
        // is reported as OutcomeUnknown rather than Advanced.
        if (persistedRow is null || !MatchesCommittedRow(persistedRow, stored, candidate, context))
        {
            return TrustFloorAcceptanceResult.OutcomeUnknown();
        }

        return TrustFloorAcceptanceResult.Advanced(CreateEvidence(persistedRow, context));
    }

    private static VerifiedTrustSnapshotAcceptanceEvidence CreateEvidence(
        PersistedTrustSnapshotFloorReceiptRow row,
        VerifiedPackageAcceptanceContext context)
    {
        return VerifiedTrustSnapshotAcceptanceEvidence.FromPersistedFloor(row, context);
    }

    /// <summary>
    /// Shared check for stored and committed rows: the receipt recomputes correctly and tenant,
    /// target kind and target id all equal the context's.
    /// </summary>
    private static bool MatchesScopeAndReceipt(
        PersistedTrustSnapshotFloorReceiptRow row,
        VerifiedPackageAcceptanceContext context)
    {
        return row.HasValidReceipt()
            && row.TenantId == context.ExpectedTenantId
            && row.TargetKind == context.ExpectedTarget.TargetKind
            && row.TargetId == context.ExpectedTarget.TargetId;
    }

    /// <summary>
    /// Confirms that the repository committed exactly this candidate for this operation, as the
    /// next version after the row that was read.
    /// </summary>
    private static bool MatchesCommittedRow(
        PersistedTrustSnapshotFloorReceiptRow row,
        PersistedTrustSnapshotFloorReceiptRow? previous,
        TrustFloorSnapshotCandidate candidate,
        VerifiedPackageAcceptanceContext context)
    {
        ulong expectedVersion;
        try
        {
            // The expected version is the previous floor version plus one, or 1 when nothing was
            // stored. For example, previous 7 gives 8. A previous version of ulong.MaxValue
            // overflows, and the method returns false.
            expectedVersion = checked((previous?.FloorEntityVersion ?? 0UL) + 1UL);
        }
        catch (OverflowException)
        {
            return false;
        }

        return MatchesScopeAndReceipt(row, context)
            && row.FloorEntityVersion == expectedVersion
            && row.AcceptedKeysetVersion == candidate.KeysetVersion
            && TrustFloorCanonicalizer.HashEquals(
                row.AcceptedKeysetContentHash,
                candidate.KeysetContentHash)
            && row.AcceptedRevocationVersion == candidate.RevocationVersion
            && TrustFloorCanonicalizer.HashEquals(
                row.AcceptedRevocationContentHash,
                candidate.RevocationContentHash)
            && row.AdvanceOperationId == context.ActivationOperationId;
    }

    /// <summary>
    /// Orders a candidate against the floor on one axis. A lower version is Replay and a higher
    /// version is Advanced. At an equal version the hashes decide: equal hashes give Same, and
    /// different hashes give Replay. For example, candidate 5 against floor 5 with a different hash
    /// is a replay.
    /// </summary>
    private static AxisComparison CompareAxis(
        ulong candidateVersion,
        string candidateHash,
        ulong floorVersion,
        string floorHash)
    {
        if (candidateVersion < floorVersion)
        {
            return AxisComparison.Replay;
        }

        if (candidateVersion > floorVersion)
        {
            return AxisComparison.Advanced;
        }

        return TrustFloorCanonicalizer.HashEquals(candidateHash, floorHash)
            ? AxisComparison.Same
            : AxisComparison.Replay;
    }

    /// <summary>
    /// Private to the coordinator. Only Replay and Same on both axes change control flow; any other
    /// mix of results leads to an append.
    /// </summary>
    private enum AxisComparison
    {
        Same = 0,
        Advanced = 1,
        Replay = 2
    }
}
