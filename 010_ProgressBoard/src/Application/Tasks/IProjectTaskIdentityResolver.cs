/*
 * Resolves a common user id within project data to a task identity resolution.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface IProjectTaskIdentityResolver
{
    ProjectTaskIdentityResolution ResolveIdentity(int commonUserId, ProjectData project);
}
