/*
 * Enums for master colour handling: failure codes, which kinds of structure a colour targets, and
 * how a project or visual style gets its colour.
 */
using System.Net.Mail;

namespace ProgressBoard.Domain.Master;

/// <summary>
/// Has only one member, SystemRolesOnly, so its default value is that member.
/// </summary>
public enum ForcedColorsBehavior
{
    SystemRolesOnly
}

public enum PmMasterColorFailureCode
{
    None,
    InvalidSchema,
    RawColorRejected,
    UnknownToken,
    DisabledToken,
    CrossTenantToken,
    ContrastFailure,
    ParentMismatch,
    StalePreview,
    Conflict,
    PartialWritePrevented,
    AuthorityUnavailable,
    InventoryRequired,
    LkgUnavailable,
    Cancelled
}

public enum StructureColorTargetKind
{
    MajorMaster,
    MiddleMaster,
    MajorEntity,
    MiddleEntity
}

public enum ProjectColorSource
{
    Explicit,
    Inherited,
    Override
}

public enum VisualStyleMode
{
    Explicit,
    InheritParent,
    Override
}
