/*
 * Builds a read model of how many major and middle hierarchy items are active against their policy
 * limits, and which create or restore actions those counts allow. Create copies both limits from
 * HierarchyLimitPolicy and derives the four permission flags, while the preview records carry
 * reserved seed codes, names and middle counts.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Master;

namespace ProgressBoard.Application.Master;

public sealed record HierarchyLimitView(
    int ActiveMajorCount,
    int MajorLimit,
    ResourceId? SelectedMajorId,
    int ActiveMiddleCount,
    int MiddleLimit,
    bool CanCreateMajor,
    bool CanRestoreMajor,
    bool CanCreateMiddle,
    bool CanRestoreMiddle,
    HierarchyLimitFailureCode FailureCode,
    EntityVersion EntityVersion)
{
    public static HierarchyLimitView Create(
        int activeMajorCount,
        ResourceId? selectedMajorId,
        int activeMiddleCount,
        bool canRestoreMajor,
        bool canRestoreMiddle,
        HierarchyLimitFailureCode failureCode,
        EntityVersion version)
    {
        // Middle actions need a selected major, so with no selection both middle flags are false
        // whatever the count; each restore flag also needs the caller's canRestore value and room
        // under its limit.
        return new HierarchyLimitView(
            activeMajorCount,
            HierarchyLimitPolicy.MajorLimitPerProject,
            selectedMajorId,
            activeMiddleCount,
            HierarchyLimitPolicy.MiddleLimitPerMajor,
            activeMajorCount < HierarchyLimitPolicy.MajorLimitPerProject,
            canRestoreMajor && activeMajorCount < HierarchyLimitPolicy.MajorLimitPerProject,
            selectedMajorId is not null && activeMiddleCount < HierarchyLimitPolicy.MiddleLimitPerMajor,
            selectedMajorId is not null && canRestoreMiddle && activeMiddleCount < HierarchyLimitPolicy.MiddleLimitPerMajor,
            failureCode,
            version);
    }
}

public sealed record TemplateMiddlePreview(
    string ReservedSeedCode,
    string DisplayName,
    UserId? ResponsibleUserSelectionId);

public sealed record TemplateMajorPreview(
    string ReservedSeedCode,
    string DisplayName,
    UserId? ResponsibleUserSelectionId,
    int CurrentMiddleCount,
    int AddedMiddleCount,
    int ResultingMiddleCount,
    IReadOnlyList<TemplateMiddlePreview> Middles);
