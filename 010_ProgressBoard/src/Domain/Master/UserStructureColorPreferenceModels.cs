/*
 * Chooses which palette token takes effect for structure colors and defines records for a
 * preference view and for save and reset requests. Resolve returns a fixed system token when
 * forced colors are on. Otherwise it returns the first non-null of the warning, project, tenant
 * and snapshot tokens. Save and reset requests carry expected versions and an operation
 * identifier.
 */
using ProgressBoard.Domain.Common;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Domain.Master;

public static class UserStructureColorPriority
{
    public static string Resolve(bool forcedColors, string? warningToken, string? projectOverride,
        string? tenantOverride, string projectSnapshotToken)
    {
        // Forced colors outrank every other source, even a non-null warning token.
        if (forcedColors)
        {
            return "system.forced-colors";
        }
        // The coalescing order sets priority: with warning null, project "p" and tenant "t", the
        // result is "p". The snapshot token is the last fallback.
        return warningToken ?? projectOverride ?? tenantOverride ?? projectSnapshotToken;
    }
}

public sealed record UserStructureColorPreferenceView(
    StructureColorTarget RequestedTarget,
    UserStructureColorPreference? CurrentProject,
    UserStructureColorPreference? TenantDefault,
    string ProjectSnapshotToken,
    string EffectivePaletteToken,
    ProjectColorSource EffectiveSource,
    EntityVersion AuthorityVersion);

public sealed record SaveStructureColorPreferenceRequest(
    ResourceKey AuthorizationProject,
    StructureColorPreferenceScope Scope,
    StructureColorTarget Target,
    string PaletteToken,
    string ExpectedPaletteVersion,
    string ExpectedPaletteContentHash,
    EntityVersion ExpectedAuthorityVersion,
    EntityVersion? ExpectedPreferenceVersion,
    OperationId OperationId);

/// <summary>
/// Unlike save, reset requires a non-null expected preference version and carries no palette token
/// or palette checks.
/// </summary>
public sealed record ResetStructureColorPreferenceRequest(
    ResourceKey AuthorizationProject,
    StructureColorPreferenceScope Scope,
    StructureColorTarget Target,
    EntityVersion ExpectedAuthorityVersion,
    EntityVersion ExpectedPreferenceVersion,
    OperationId OperationId);
