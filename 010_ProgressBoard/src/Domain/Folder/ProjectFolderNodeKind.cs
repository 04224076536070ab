/*
 * Folder node kinds, numbered from 0 for ProjectRoot to 3 for User.
 */
namespace ProgressBoard.Domain.Folder;

public enum ProjectFolderNodeKind
{
    ProjectRoot,
    BasicInfo,
    Major,
    User,
}
