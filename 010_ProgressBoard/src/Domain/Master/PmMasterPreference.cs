/*
 * Enums for the scope of a structure colour preference and its event kinds.
 */
namespace ProgressBoard.Domain.Master;

public enum StructureColorPreferenceScope
{
    CurrentProject,
    TenantAllMyProjects
}

public enum StructureColorPreferenceEventKind
{
    Saved,
    Ended
}
