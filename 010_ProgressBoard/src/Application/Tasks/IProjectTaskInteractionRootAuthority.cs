/*
 * Resolves an interaction root receipt from project data and a data folder string.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface IProjectTaskInteractionRootAuthority
{
    ProjectTaskInteractionRootReceipt Resolve(ProjectData project, string dataFolder);
}
