/*
 * Turns a stored legacy role string into a read result, then derives a project-management user
 * class and a capability set from that result. Reading trims the value and rejects missing, empty,
 * overlong or control-character values before matching Admin, Viewer or Installer
 * case-insensitively. Any other value is default-denied with a reason code. Capabilities come only
 * from the injected explicit capability reader, filtered to known codes. The legacy role acts only
 * as a deny gate and adds none. ReadLegacyRole's result is meant to be passed to the other two
 * methods.
 */
using ProgressBoard.Core.Authorization;
using ProgressBoard.Core.Session;

namespace ProgressBoard.Application.Authorization;

public sealed class LandeRiaCompatibility : ILandeRiaCompatibility
{
    /// <summary>
    /// Trimmed values longer than this are classed as Corrupt, not Unknown.
    /// </summary>
    private const int MaximumLegacyRoleLength = 64;

    /// <summary>
    /// One shared empty set is returned on every path that grants nothing.
    /// </summary>
    private static readonly IReadOnlySet<string> NoCapabilities =
        new HashSet<string>(StringComparer.Ordinal);

    private readonly IExplicitCapabilitySnapshotReader _explicitCapabilityReader;

    public LandeRiaCompatibility(IExplicitCapabilitySnapshotReader explicitCapabilityReader)
    {
        _explicitCapabilityReader = explicitCapabilityReader
            ?? throw new ArgumentNullException(nameof(explicitCapabilityReader));
    }

    public LegacyRoleReadResult ReadLegacyRole(string? storedValue)
    {
        if (storedValue is null)
            return DefaultDenied(storedValue, LegacyRoleKind.Missing, "LEGACY_ROLE_MISSING");

        // The trimmed copy is used for matching, so " admin " is recognized as Admin. The result
        // still keeps the untrimmed raw value.
        var normalized = storedValue.Trim();
        if (normalized.Length == 0)
            return DefaultDenied(storedValue, LegacyRoleKind.Missing, "LEGACY_ROLE_EMPTY");

        // This runs before name matching, so a 65-character value gives LEGACY_ROLE_CORRUPT even
        // if it starts with "Admin".
        if (normalized.Length > MaximumLegacyRoleLength ||
            normalized.Any(char.IsControl))
        {
            return DefaultDenied(storedValue, LegacyRoleKind.Corrupt, "LEGACY_ROLE_CORRUPT");
        }

        if (string.Equals(normalized, "Admin", StringComparison.OrdinalIgnoreCase))
            return Recognized(storedValue, LegacyRoleKind.Admin);
        if (string.Equals(normalized, "Viewer", StringComparison.OrdinalIgnoreCase))
            return Recognized(storedValue, LegacyRoleKind.Viewer);
        if (string.Equals(normalized, "Installer", StringComparison.OrdinalIgnoreCase))
            return Recognized(storedValue, LegacyRoleKind.Installer);

        // Well-formed but unmatched values such as "Manager" end here as Unknown.
        return DefaultDenied(storedValue, LegacyRoleKind.Unknown, "LEGACY_ROLE_UNKNOWN");
    }

    public EffectivePmUserClass NormalizeForProjectManagement(LegacyRoleReadResult legacyRole)
    {
        ArgumentNullException.ThrowIfNull(legacyRole);

        // A denied result maps to Denied whatever its Role kind.
        if (legacyRole.IsDefaultDenied)
            return EffectivePmUserClass.Denied;

        // Viewer and Installer both collapse to GeneralUser. The discard arm denies any other kind
        // that reaches here.
        return legacyRole.Role switch
        {
            LegacyRoleKind.Admin => EffectivePmUserClass.Administrator,
            LegacyRoleKind.Viewer => EffectivePmUserClass.GeneralUser,
            LegacyRoleKind.Installer => EffectivePmUserClass.GeneralUser,
            _ => EffectivePmUserClass.Denied,
        };
    }

    public IReadOnlySet<string> ResolveCapabilities(
        LegacyRoleReadResult legacyRole,
        ActiveSession session)
    {
        ArgumentNullException.ThrowIfNull(legacyRole);

        // A null or unusable session returns the empty set instead of throwing. Only a null
        // legacyRole throws.
        if (legacyRole.IsDefaultDenied || session is null || !session.IsUsable)
            return NoCapabilities;

        var explicitCapabilities = _explicitCapabilityReader.Read(session);
        if (explicitCapabilities is null || explicitCapabilities.Count == 0)
            return NoCapabilities;

        // Codes not in CapabilityCode.Known are dropped, and each call builds a new ordinal set.
        return explicitCapabilities
            .Where(CapabilityCode.Known.Contains)
            .ToHashSet(StringComparer.Ordinal);
    }

    private static LegacyRoleReadResult Recognized(string rawValue, LegacyRoleKind role)
        => new(rawValue, role, LegacyRoleReadStatus.Recognized, "NONE");

    private static LegacyRoleReadResult DefaultDenied(
        string? rawValue,
        LegacyRoleKind role,
        string reasonCode)
        => new(rawValue, role, LegacyRoleReadStatus.DefaultDenied, reasonCode);
}
