/*
 * Builds a migration plan from a legacy project snapshot, or reuses the plan already stored under
 * the same key, and checks whichever plan comes back against the snapshot before returning it.
 * CreatePlanAsync validates the snapshot and hashes its tenant, fingerprint and manifest hash into
 * a plan key. It then asks the store to get or create the plan, passing BuildPlan as the factory.
 * BuildPlan gives each legacy entity one identity and allocates a distinct target Guid for it.
 * ValidateReturnedPlan rebuilds value signatures from the snapshot and rejects any plan whose ids,
 * scope, identities, entries or mappings differ.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

// マイグレーション計画作成と検査を担当しています。
public sealed class LegacyProjectMigrationPlanner : ILegacyProjectMigrationPlanner
{
    /// <summary>
    /// Plan store keyed by the hash from ComputePlanKey; CreatePlanAsync hands it BuildPlan as the
    /// factory.
    /// </summary>
    private readonly ILegacyMigrationPlanStore _store;
    /// <summary>
    /// Called once per distinct identity in BuildPlan; an empty Guid, or one already issued for
    /// this plan, aborts the build.
    /// </summary>
    private readonly ILegacyTargetIdAllocator _idAllocator;
    public LegacyProjectMigrationPlanner(ILegacyMigrationPlanStore store, ILegacyTargetIdAllocator idAllocator)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _idAllocator = idAllocator ?? throw new ArgumentNullException(nameof(idAllocator));
    }
    public Task<LegacyMigrationPlan> CreatePlanAsync(LegacyProjectSnapshot source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        ValidateSnapshot(source);
        string planKey = ComputePlanKey(source);
        // The store may return a plan built earlier under the same key, so the result is validated
        // against this call's snapshot before it is returned.
        var plan = _store.GetOrCreate(planKey, () => BuildPlan(source, planKey, cancellationToken), cancellationToken);
        ValidateReturnedPlan(source, plan, planKey);
        // The work is synchronous, so the task is already complete when returned; cancellation is
        // only observed at the explicit checks.
        return Task.FromResult(plan);
    }
    /// <summary>
    /// Only null and cancellation are checked here; the evaluator computes the whole report.
    /// </summary>
    public Task<MigrationInvariantReport> VerifyAsync(LegacyMigrationPlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(LegacyMigrationInvariantEvaluator.Evaluate(plan));
    }
    private LegacyMigrationPlan BuildPlan(LegacyProjectSnapshot source, string planKey, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Entries with the same tenant, fingerprint, entity type and legacy key form one group.
        // Version is not part of that key, so the group must agree on it: two entries for key A at
        // version 3 yield one identity, while versions 3 and 4 throw the version conflict.
        var identities = source.Entries.Select(static x => x.Identity).GroupBy(IdentityKey, StringComparer.Ordinal)
            .Select(static group => {
                var versions = group.ToArray();
                if (versions.Select(x => x.EntityVersion).Distinct().Count() != 1)
                {
                    throw Failure("MIGRATION_IDENTITY_VERSION_CONFLICT", "同じ旧entityに複数の版があります。");
                }
                return versions[0];
            })
            .OrderBy(IdentityKey, StringComparer.Ordinal).ToArray();
        // Each group's first identity becomes the canonical one, and every entry is rewritten to
        // point at it, so all entries of one entity carry the same identity.
        var canonical = identities.ToDictionary(IdentityKey, StringComparer.Ordinal);
        var entries = source.Entries.Select(entry => entry with
        {
            Identity = canonical[IdentityKey(entry.Identity)]
        }).ToArray();
        var mappings = new List<LegacyIdMapping>(identities.Length);
        var allocated = new HashSet<Guid>();
        // Identities are already in ordinal key order, so the allocator sees them in a stable
        // order for a given snapshot.
        foreach (var identity in identities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Guid id = _idAllocator.Allocate(identity);
            // HashSet.Add returns false on a repeat, so an empty Guid and a Guid issued twice both
            // fail with the duplicate code.
            if (id == Guid.Empty || !allocated.Add(id))
            {
                throw Failure("MIGRATION_TARGET_ID_DUPLICATE", "移行先IDを一意に発番できませんでした。");
            }
            mappings.Add(new LegacyIdMapping(identity, id, identity.EntityVersion));
        }
        // The plan key is 64 hex characters. The run id is therefore "MIG-" plus the first 24 (28
        // characters in all), and the operation id is "OP-" plus all 64. ValidateReturnedPlan
        // recomputes both the same way.
        return new LegacyMigrationPlan(
            "MIG-" + planKey[..24],
            new OperationId("OP-" + planKey),
            source.SourceManifestHash,
            identities,
            entries,
            mappings,
            MigrationPlanState.Draft);
    }
    /// <summary>
    /// The first failing rule throws. Blank scope values fail, as does any entry whose identity is
    /// null, of Unknown type, keyless, or in another tenant or fingerprint. An entry also fails if
    /// its key differs from its identity's key or it lacks a collection name.
    /// </summary>
    private static void ValidateSnapshot(LegacyProjectSnapshot source)
    {
        if (string.IsNullOrWhiteSpace(source.TenantId))
        {
            throw Failure("MIGRATION_TENANT_REQUIRED", "TenantIDが必要です。");
        }
        if (string.IsNullOrWhiteSpace(source.SourceProjectFingerprint))
        {
            throw Failure("MIGRATION_SOURCE_FINGERPRINT_REQUIRED", "移行元fingerprintが必要です。");
        }
        if (string.IsNullOrWhiteSpace(source.SourceManifestHash))
        {
            throw Failure("MIGRATION_MANIFEST_REQUIRED", "移行元manifest hashが必要です。");
        }
        if (source.Entries is null)
        {
            throw Failure("MIGRATION_ENTRIES_REQUIRED", "移行元entry一覧が必要です。");
        }
        foreach (var entry in source.Entries)
        {
            if (entry.Identity is null || entry.Identity.EntityType == LegacyEntityType.Unknown || string.IsNullOrWhiteSpace(entry.Identity.LegacyEntityKey))
            {
                throw Failure("MIGRATION_IDENTITY_INVALID", "識別できない旧entityがあります。");
            }
            // Ordinal, case-sensitive equality keeps every entry inside the scope that is hashed
            // into the plan key.
            if (!string.Equals(entry.Identity.TenantId, source.TenantId, StringComparison.Ordinal)
                || !string.Equals(entry.Identity.SourceProjectFingerprint, source.SourceProjectFingerprint, StringComparison.Ordinal))
            {
                throw Failure("MIGRATION_SOURCE_SCOPE_MISMATCH", "旧entityの移行元scopeが一致しません。");
            }
            if (!string.Equals(entry.LegacyKey, entry.Identity.LegacyEntityKey, StringComparison.Ordinal))
            {
                throw Failure("MIGRATION_LEGACY_KEY_MISMATCH", "旧entryとentityのkeyが一致しません。");
            }
            if (string.IsNullOrWhiteSpace(entry.CollectionName))
            {
                throw Failure("MIGRATION_COLLECTION_REQUIRED", "旧collection名が必要です。");
            }
        }
    }
    /// <summary>
    /// Only these three values feed the key, so snapshots that share them but differ in entries
    /// reach the same stored plan; the entry comparison in ValidateReturnedPlan rejects that case.
    /// </summary>
    private static string ComputePlanKey(LegacyProjectSnapshot source)
    {
        string material = string.Join("\n",
            source.TenantId,
            source.SourceProjectFingerprint,
            source.SourceManifestHash);
        // SHA-256 gives 32 bytes, rendered as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }
    private static void ValidateReturnedPlan(LegacyProjectSnapshot source, LegacyMigrationPlan plan, string planKey)
    {
        if (!string.Equals(plan.SourceManifestHash, source.SourceManifestHash, StringComparison.Ordinal))
        {
            throw Failure("MIGRATION_STORED_PLAN_MANIFEST_MISMATCH", "保存済み移行計画のmanifestが一致しません。");
        }
        // Both ids are recomputed from this call's key, so a plan stored with other ids is
        // rejected.
        if (!string.Equals(plan.MigrationRunId, "MIG-" + planKey[..24], StringComparison.Ordinal)
            || !string.Equals(plan.OperationId.Value, "OP-" + planKey, StringComparison.Ordinal))
        {
            throw Failure("MIGRATION_STORED_PLAN_KEY_MISMATCH", "保存済み移行計画の識別子が一致しません。");
        }
        // The non-short-circuit | runs both the identity scan and the entry scan before the branch
        // is taken.
        if (plan.Identities.Any(identity =>
                !string.Equals(identity.TenantId, source.TenantId, StringComparison.Ordinal)
                || !string.Equals(identity.SourceProjectFingerprint, source.SourceProjectFingerprint, StringComparison.Ordinal))
            | plan.Entries.Any(entry =>
                !string.Equals(entry.Identity.TenantId, source.TenantId, StringComparison.Ordinal)
                || !string.Equals(entry.Identity.SourceProjectFingerprint, source.SourceProjectFingerprint, StringComparison.Ordinal)))
        {
            throw Failure("MIGRATION_STORED_PLAN_SCOPE_MISMATCH", "保存済み移行計画のscopeが一致しません。");
        }

        // 保存済みの計画は、今回取得したsource全体から再生成した値以外を採用しない。
        var expectedIdentities = source.Entries
            .Select(static x => IdentitySignature.From(x.Identity))
            .Distinct()
            .OrderBy(static x => x.SortKey, StringComparer.Ordinal)
            .ToArray();
        // Not de-duplicated, so a plan that lists the same identity twice cannot equal the
        // distinct expected set.
        var actualIdentities = (plan.Identities ?? [])
            .Select(IdentitySignature.From)
            .OrderBy(static x => x.SortKey, StringComparer.Ordinal)
            .ToArray();
        // Both sides are sorted by the same ordinal SortKey, and records compare by value, so
        // stored order does not matter.
        if (!expectedIdentities.SequenceEqual(actualIdentities))
        {
            throw Failure("MIGRATION_STORED_PLAN_IDENTITIES_MISMATCH", "保存済み移行計画のentity集合が一致しません。");
        }

        // Neither side is de-duplicated, so each entry must occur the same number of times on both
        // sides.
        var expectedEntries = source.Entries
            .Select(EntrySignature.From)
            .OrderBy(static x => x.SortKey, StringComparer.Ordinal)
            .ToArray();
        var actualEntries = (plan.Entries ?? [])
            .Select(EntrySignature.From)
            .OrderBy(static x => x.SortKey, StringComparer.Ordinal)
            .ToArray();
        if (!expectedEntries.SequenceEqual(actualEntries))
        {
            throw Failure("MIGRATION_STORED_PLAN_ENTRIES_MISMATCH", "保存済み移行計画の旧entry集合が一致しません。");
        }

        var mappings = (plan.IdMappings ?? []).ToArray();
        // Each mapping needs a non-empty Guid, no Guid may repeat, and each mapping's version must
        // equal its identity's version.
        if (mappings.Any(static mapping => mapping.TargetResourceId == Guid.Empty)
            || mappings.Select(static mapping => mapping.TargetResourceId).Distinct().Count() != mappings.Length
            || mappings.Any(static mapping => mapping.EntityVersion != mapping.Identity.EntityVersion))
        {
            throw Failure("MIGRATION_STORED_PLAN_MAPPING_INVALID", "保存済み移行計画のID対応が不正です。");
        }
        var mappedIdentities = mappings
            .Select(static mapping => IdentitySignature.From(mapping.Identity))
            .OrderBy(static x => x.SortKey, StringComparer.Ordinal)
            .ToArray();
        // Matched against the distinct expected identities, this demands exactly one mapping per
        // identity: a missing, extra or repeated mapping fails.
        if (!expectedIdentities.SequenceEqual(mappedIdentities))
        {
            throw Failure("MIGRATION_STORED_PLAN_MAPPINGS_MISMATCH", "保存済み移行計画のID対応集合が一致しません。");
        }
    }
    /// <summary>
    /// Entity type is written as invariant integer text, and the parts are joined with the \x1f
    /// control character. Version is left out so that differing versions fall into one group.
    /// </summary>
    private static string IdentityKey(LegacyEntityIdentity identity)
    {
        return string.Join("\x1f",
            identity.TenantId,
            identity.SourceProjectFingerprint,
            ((int)identity.EntityType).ToString(System.Globalization.CultureInfo.InvariantCulture),
            identity.LegacyEntityKey);
    }
    /// <summary>
    /// Only builds the exception; callers throw it.
    /// </summary>
    private static LegacyMigrationPlanningException Failure(string code, string message)
    {
        return new LegacyMigrationPlanningException(code, message);
    }
    /// <summary>
    /// Value-equal snapshot of an identity for comparisons; unlike IdentityKey it includes
    /// EntityVersion, so a changed version counts as a mismatch.
    /// </summary>
    private sealed record IdentitySignature(
        string TenantId,
        string SourceProjectFingerprint,
        LegacyEntityType EntityType,
        string LegacyEntityKey,
        long EntityVersion)
    {
        /// <summary>
        /// Used only for ordering before SequenceEqual; equality itself comes from the record.
        /// </summary>
        public string SortKey => string.Join("\x1f", TenantId, SourceProjectFingerprint, (int)EntityType, LegacyEntityKey, EntityVersion);

        public static IdentitySignature From(LegacyEntityIdentity value)
        {
            return new IdentitySignature(
                value.TenantId,
                value.SourceProjectFingerprint,
                value.EntityType,
                value.LegacyEntityKey,
                value.EntityVersion.Value);
        }
    }
    /// <summary>
    /// The identity is reduced to its signature, so entry equality rests on values rather than on
    /// the identity type's own equality.
    /// </summary>
    private sealed record EntrySignature(
        string CollectionName,
        string LegacyKey,
        LegacyPropertyKind PropertyKind,
        string CanonicalValueHash,
        IdentitySignature Identity,
        LegacyEntryDisposition Disposition,
        string? ReasonCode)
    {
        /// <summary>
        /// A null ReasonCode becomes empty text only in this sort key; record equality still tells
        /// null and empty apart.
        /// </summary>
        public string SortKey => string.Join("\x1f",
            CollectionName,
            LegacyKey,
            (int)PropertyKind,
            CanonicalValueHash,
            Identity.SortKey,
            (int)Disposition,
            ReasonCode ?? string.Empty);

        public static EntrySignature From(LegacySourceEntry value)
        {
            return new EntrySignature(
                value.CollectionName,
                value.LegacyKey,
                value.PropertyKind,
                value.CanonicalValueHash,
                IdentitySignature.From(value.Identity),
                value.Disposition,
                value.ReasonCode);
        }
    }
}
