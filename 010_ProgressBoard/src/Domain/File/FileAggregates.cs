/*
 * File classifications, version and trash states, trash item kinds and edit lease states; in each
 * enum the first member is the default.
 */
namespace ProgressBoard.Domain.File;

public enum FileContentClassification
{
    Public,
    Internal,
    Confidential,
    Restricted,
}

public enum ProjectFileVersionState
{
    Staged,
    Published,
    Quarantined,
}

public enum ProjectTrashState
{
    Active,
    Trashed,
}

public enum TrashItemKind
{
    File,
    Folder,
}

public enum ProjectFileEditLeaseState
{
    Active,
    Released,
    Expired,
    Revoked,
}
