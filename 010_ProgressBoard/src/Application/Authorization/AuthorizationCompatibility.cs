/*
 * Turns a stored legacy role string into a project management user class and a capability set.
 * ReadLegacyRole parses it, and its result feeds both NormalizeForProjectManagement and
 * ResolveCapabilities.
 */
using ProgressBoard.Core.Session;

namespace ProgressBoard.Application.Authorization;

public enum EffectivePmUserClass
{
    /// <summary>
    /// Denied is 0, so a default class denies.
    /// </summary>
    Denied = 0,
    GeneralUser = 1,
    Administrator = 2,
}

public interface IExplicitCapabilitySnapshotReader
{
    IReadOnlySet<string> Read(ActiveSession session);
}

public interface ILandeRiaCompatibility
{
    LegacyRoleReadResult ReadLegacyRole(string? storedValue);
    EffectivePmUserClass NormalizeForProjectManagement(LegacyRoleReadResult legacyRole);
    IReadOnlySet<string> ResolveCapabilities(LegacyRoleReadResult legacyRole, ActiveSession session);
}
