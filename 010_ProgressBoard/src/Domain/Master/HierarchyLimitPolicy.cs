/*
 * Decides whether a change to a hierarchy level may go ahead, using the active count and version
 * read just before. Evaluate applies its checks in a fixed order: a negative count, then a version
 * mismatch, then catalog definitions, which have no cap, then changes that keep the count, then
 * archive, and finally additions checked against the cap that GetLimit returns. Each decision
 * reports the current count, the cap, the count after the change, and a legacy flag that is set
 * when the level is already above its cap. Denied results keep ResultingCount equal to the current
 * count.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Master;

/// <summary>
/// 階層制限の判定に使う、読み取り時点の種別・有効件数・版数です。
/// </summary>
public sealed record HierarchyCountSnapshot(HierarchyResourceKind ResourceKind, int ActiveCount, EntityVersion Version);

/// <summary>
/// 階層制限に対する許可、拒否、またはレガシー超過状態を表す判定結果です。
/// </summary>
public sealed record HierarchyLimitDecision(
    bool IsAllowed,
    int CurrentCount,
    int? Limit,
    int ResultingCount,
    bool IsLegacyOverLimit,
    HierarchyLimitFailureCode FailureCode)
{
    /// <summary>
    /// 現在件数と読み取り時の契約条件から拒否結果を作成します。
    /// </summary>
    public static HierarchyLimitDecision Denied(int current, int? limit, bool legacy, HierarchyLimitFailureCode failure)
        => new(false, current, limit, current, legacy, failure);
}

/// <summary>
/// 階層ごとの上限と読み取り直後バージョン確認を評価するドメイン単独評価器です。
/// </summary>
public sealed class HierarchyLimitPolicy
{
    /// <summary>
    /// Caps per parent: 16 majors per project, 20 middles per major and 30 smalls per middle, which
    /// GetLimit maps from each resource kind.
    /// </summary>
    public const int MajorLimitPerProject = 16;
    public const int MiddleLimitPerMajor = 20;
    public const int SmallLimitPerMiddle = 30;

    /// <summary>
    /// 最新の読み取り済み版数と件数を使用して、新規作成またはレガシー済み対象の階層変更を判定します。
    /// </summary>
    public HierarchyLimitDecision Evaluate(HierarchyCountSnapshot snapshot, HierarchyMutationKind mutation, EntityVersion expectedVersion)
    {
        if (snapshot.ActiveCount < 0)
        {
            // A negative count is rejected before the version check, with legacy forced to false;
            // an unknown kind still throws from GetLimit here.
            return HierarchyLimitDecision.Denied(snapshot.ActiveCount, GetLimit(snapshot.ResourceKind), false, HierarchyLimitFailureCode.InvalidCount);
        }

        var limit = GetLimit(snapshot.ResourceKind);
        // Legacy means strictly above the cap, so 17 majors against 16 is legacy, while exactly 16
        // is only at the cap.
        var legacy = limit is not null && snapshot.ActiveCount > limit.Value;

        // A version mismatch outranks every limit rule, so a stale snapshot is denied even for
        // Read or Archive.
        if (snapshot.Version != expectedVersion)
        {
            return HierarchyLimitDecision.Denied(snapshot.ActiveCount, limit, legacy, HierarchyLimitFailureCode.Conflict);
        }

        // Catalog definitions are never capped, so every mutation is allowed with Limit null and
        // legacy false.
        if (snapshot.ResourceKind == HierarchyResourceKind.CatalogDefinition)
        {
            // Archive floors at zero, Create and Restore add one with overflow checking, and other
            // kinds keep the count.
            var prospective = mutation switch
            {
                HierarchyMutationKind.Archive => Math.Max(0, snapshot.ActiveCount - 1),
                HierarchyMutationKind.Create or HierarchyMutationKind.Restore => checked(snapshot.ActiveCount + 1),
                _ => snapshot.ActiveCount
            };
            return new HierarchyLimitDecision(true, snapshot.ActiveCount, null, prospective, false, HierarchyLimitFailureCode.None);
        }

        // Update and Read keep the count unchanged, so they stay allowed even when the level is
        // already over its cap.
        if (mutation is HierarchyMutationKind.Update or HierarchyMutationKind.Read)
        {
            return new HierarchyLimitDecision(
                true,
                snapshot.ActiveCount,
                limit,
                snapshot.ActiveCount,
                legacy,
                HierarchyLimitFailureCode.None);
        }

        if (mutation == HierarchyMutationKind.Archive)
        {
            // Archive stays allowed above the cap because it can only lower the count; a count of
            // 0 stays 0 through Math.Max.
            return new HierarchyLimitDecision(
                true,
                snapshot.ActiveCount,
                limit,
                Math.Max(0, snapshot.ActiveCount - 1),
                legacy,
                HierarchyLimitFailureCode.None);
        }

        // Any mutation other than Update, Read or Archive reaches this point and is treated as
        // adding one.
        if (limit is not null && snapshot.ActiveCount >= limit.Value)
        {
            // At or above the cap an addition is denied: with 16 majors Create fails, while with
            // 15 it passes and gives ResultingCount 16.
            return HierarchyLimitDecision.Denied(snapshot.ActiveCount, limit, legacy, HierarchyLimitFailureCode.HierarchyLimitExceeded);
        }

        // This is reached only when the count is below a non-null cap, so legacy is always false
        // here.
        return new HierarchyLimitDecision(
            true,
            snapshot.ActiveCount,
            limit,
            checked(snapshot.ActiveCount + 1),
            legacy,
            HierarchyLimitFailureCode.None);
    }

    /// <summary>
    /// 種別ごとの制限値だけを返し、可変性や検索、版数の責務は持ちません。
    /// </summary>
    public static int? GetLimit(HierarchyResourceKind kind) => kind switch
    {
        HierarchyResourceKind.Major => MajorLimitPerProject,
        HierarchyResourceKind.Middle => MiddleLimitPerMajor,
        HierarchyResourceKind.Small => SmallLimitPerMiddle,
        HierarchyResourceKind.CatalogDefinition => null,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
}
