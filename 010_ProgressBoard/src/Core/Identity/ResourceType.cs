/*
 * Resource types, numbered from 0 for Project to 6 for Document.
 */
namespace ProgressBoard.Core.Identity;

public enum ResourceType
{
    Project,
    BasicInfo,
    Major,
    Middle,
    Task,
    Folder,
    Document,
}
