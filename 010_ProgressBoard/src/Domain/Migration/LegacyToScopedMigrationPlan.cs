/*
 * Summarizes a legacy migration plan into an invariant report without changing it. It counts
 * entries by disposition and counts target IDs that are mapped more than once. It also counts
 * mapped entries whose identity or hash fails its checks, and breaks the totals down by
 * collection. Null entry, mapping or identity lists are read as empty. The report holds only
 * counts and gives no pass or fail verdict.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Migration;

/// <summary>
/// 移行操作の失敗コードと表示可能なメッセージを保持します。
/// </summary>
public sealed record MigrationFailureDetail(string Code, string SafeMessage);

/// <summary>
/// 移行計画の不変条件集計を評価する定義済み規則です。
/// </summary>
public static class LegacyMigrationInvariantEvaluator
{
    /// <summary>
    /// 移行計画の項目と ID 対応付けから、分類別件数・重複・識別子不一致・ハッシュ不正の集計を作成します。
    /// </summary>
    public static MigrationInvariantReport Evaluate(LegacyMigrationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Null lists become empty arrays, and each list is materialized once so that the many
        // counts below enumerate the same snapshot.
        var entries = (plan.Entries ?? Array.Empty<LegacySourceEntry>()).ToArray();
        var mappings = (plan.IdMappings ?? Array.Empty<LegacyIdMapping>()).ToArray();

        var mapped = entries.Count(x => x.Disposition == LegacyEntryDisposition.Mapped);
        var excluded = entries.Count(x => x.Disposition == LegacyEntryDisposition.ExplicitlyExcluded);
        var quarantined = entries.Count(x => x.Disposition == LegacyEntryDisposition.Quarantined);
        var unclassified = entries.Count(x => x.Disposition == LegacyEntryDisposition.Unclassified);

        // A target ID seen n times adds n−1, so three mappings to one ID count 2; empty GUIDs are
        // left out of this check.
        var duplicateMappings = mappings
            .Where(x => x.TargetResourceId != Guid.Empty)
            .GroupBy(x => x.TargetResourceId)
            .Sum(g => Math.Max(0, g.Count() - 1));

        var mappedIdentities = mappings.Select(x => x.Identity).ToHashSet();
        var declaredIdentities = (plan.Identities ?? Array.Empty<LegacyEntityIdentity>()).ToHashSet();
        // The reference tenant is the first entry's tenant whatever its disposition, and it is
        // null for an empty plan.
        var sourceTenant = entries.FirstOrDefault()?.Identity.TenantId;

        // 対応付けの有無、宣言済み識別子との一致、先頭項目とのテナント一致を識別子の不変条件として扱います。
        var identityMismatches = entries.Count(x =>
            x.Disposition == LegacyEntryDisposition.Mapped
            && (!mappedIdentities.Contains(x.Identity)
                || !declaredIdentities.Contains(x.Identity)
                || !string.Equals(x.Identity.TenantId, sourceTenant, StringComparison.Ordinal)));

        // Only mapped entries are checked, so an excluded or quarantined entry with a bad hash
        // does not count.
        var hashMismatches = entries.Count(x =>
            x.Disposition == LegacyEntryDisposition.Mapped
            && !IsCanonicalHash(x.CanonicalValueHash));

        // Null collection names are grouped under an empty string, and groups are sorted
        // ordinally; unclassified entries appear only in each group's total.
        var perCollection = entries
            .GroupBy(x => x.CollectionName ?? string.Empty, StringComparer.Ordinal)
            .Select(g => new CollectionInvariantCount(
                g.Key,
                g.Count(),
                g.Count(x => x.Disposition == LegacyEntryDisposition.Mapped),
                g.Count(x => x.Disposition == LegacyEntryDisposition.ExplicitlyExcluded),
                g.Count(x => x.Disposition == LegacyEntryDisposition.Quarantined)))
            .OrderBy(x => x.CollectionName, StringComparer.Ordinal)
            .ToArray();

        return new MigrationInvariantReport(
            entries.Length,
            mapped,
            excluded,
            quarantined,
            unclassified,
            duplicateMappings,
            identityMismatches,
            hashMismatches,
            perCollection);
    }

    /// <summary>
    /// Requires a non-blank value of even length made only of hex digits in either case, so "ab12"
    /// passes and "abc" fails.
    /// </summary>
    private static bool IsCanonicalHash(string value) =>

        !string.IsNullOrWhiteSpace(value) && value.Length % 2 == 0 && value.All(Uri.IsHexDigit);
}
