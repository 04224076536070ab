/*
 * Maps admin screen and access mode pairs to the capability codes each one requires, under
 * registry version 1. TryResolve looks a pair up in the fixed Entries table. IsExactResolvedSet
 * builds on TryResolve to check that a caller's resolved codes match the required ones exactly.
 * Entry sorts each code list when the table is built.
 */
using System.Collections.ObjectModel;

namespace ProgressBoard.Domain.Markdown;

public static class AdminCapabilityRegistryV1
{
    /// <summary>
    /// A lookup matches only when the caller passes this exact number; any other value, or null,
    /// resolves nothing.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Rows are ordered PM-700, PM-800, PM-910, PM-920.
    /// </summary>
    public static IReadOnlyList<AdminCapabilityRegistryEntry> Entries { get; } =
        new ReadOnlyCollection<AdminCapabilityRegistryEntry>([Entry("PM-700", AdminAccessMode.MasterManage, "PMMasterManage"), Entry("PM-800", AdminAccessMode.UserManagement, "UserAdminManage"), Entry("PM-800", AdminAccessMode.NotebookLmOptionManagement, "NotebookLmOptionManage"), Entry("PM-800", AdminAccessMode.RetentionManage, "RetentionManage"), Entry("PM-800", AdminAccessMode.RetentionPurgeApprovalOnly, "RetentionPurgeApprove"), Entry("PM-800", AdminAccessMode.LegalHoldReleaseRequest, "LegalHoldRelease"), Entry("PM-800", AdminAccessMode.LegalHoldReleaseApprovalOnly, "LegalHoldRelease"), Entry("PM-800", AdminAccessMode.PackageManage, "MarkdownPackageManage"), Entry("PM-800", AdminAccessMode.PackageApprovalOnly, "MarkdownPackageApprove"), Entry("PM-800", AdminAccessMode.ReleaseNoteRead, "CurrentScreenRead"), Entry("PM-800", AdminAccessMode.FeedbackManage, "FeedbackManage"), Entry("PM-800", AdminAccessMode.DiagnosticsRead, "DiagnosticsRead"), Entry("PM-800", AdminAccessMode.IncidentRead, "IncidentRead"), Entry("PM-800", AdminAccessMode.SecurityIncidentRead, "SecurityIncidentRead"), Entry("PM-800", AdminAccessMode.RecoveryManage, "RecoveryManage"), Entry("PM-800", AdminAccessMode.RecoveryApprovalOnly, "RecoveryApprove"), Entry("PM-910", AdminAccessMode.PromptManage, "AiPromptManage"), Entry("PM-910", AdminAccessMode.SkillPackageConversion, "AiPromptManage", "MarkdownPackageManage"), Entry("PM-920", AdminAccessMode.ServerManage, "AiServerManage"), Entry("PM-920", AdminAccessMode.ServerApprovalOnly, "AiServerApprove")]);

    public static bool TryResolve(string screenId, AdminAccessMode? accessMode, int? registryVersion, out IReadOnlyList<string> requiredCapabilityCodes)
    {
        // A version mismatch or a null mode yields null without scanning the table.
        // SingleOrDefault throws if two rows share a screen and mode, so each pair must stay
        // unique.
        var entry = registryVersion == Version && accessMode is not null
            ? Entries.SingleOrDefault(x => x.ScreenId == screenId && x.AccessMode == accessMode)
            : null;
        // Failure gives an empty list, never null: PM-910 with SkillPackageConversion yields
        // AiPromptManage and MarkdownPackageManage, but version 2 yields empty and false.
        requiredCapabilityCodes = entry?.RequiredCapabilityCodes ?? [];
        return entry is not null;
    }

    /// <summary>
    /// This needs set equality, so extra codes also fail: for PM-920 ServerManage, the set
    /// {AiServerManage, AiServerApprove} returns false. A null set returns false.
    /// </summary>
    public static bool IsExactResolvedSet(string screenId, AdminAccessMode? accessMode, int? registryVersion, IReadOnlySet<string> resolvedCapabilityCodes) =>
        TryResolve(screenId, accessMode, registryVersion, out var required) &&
        resolvedCapabilityCodes is not null &&
        resolvedCapabilityCodes.SetEquals(required);

    /// <summary>
    /// Ordinal sorting makes code order independent of argument order.
    /// </summary>
    private static AdminCapabilityRegistryEntry Entry(string screenId, AdminAccessMode accessMode, params string[] requiredCapabilityCodes) =>
        new(screenId, accessMode, new ReadOnlyCollection<string>(requiredCapabilityCodes.Order(StringComparer.Ordinal).ToArray()));
}
