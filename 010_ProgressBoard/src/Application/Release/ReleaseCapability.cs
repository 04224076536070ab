/*
 * Seventeen release capabilities, numbered 0 to 16: six Existing entries, AiUse, and ten for new,
 * copied, templated, imported or restored work.
 */
namespace ProgressBoard.Application.Release;

public enum ReleaseCapability
{
    ExistingUserLogin,
    ExistingProjectRead,
    ExistingMajorUpdate,
    ExistingMiddleUpdate,
    ExistingTaskUpdate,
    ExistingProjectSave,
    AiUse,
    NewUser,
    NewProject,
    NewMajor,
    NewMiddle,
    NewTask,
    CopyProject,
    ApplyTemplate,
    ImportProject,
    SaveProjectAs,
    RestoreAsNew,
}
