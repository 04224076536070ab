/*
 * Choices offered when forcing a hierarchy action; Cancel is the default.
 */
using ProgressBoard.Domain.Project;
using ProgressBoard.ViewModels.Master;

namespace ProgressBoard.Views.Hierarchy;

public enum ForceChoice
{
    Cancel,
    Reason,
    WorkDone,
    UndoWorkDone,
}
