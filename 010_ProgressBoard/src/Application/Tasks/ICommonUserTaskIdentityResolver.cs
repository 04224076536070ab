/*
 * Maps a common user integer id within a project's data to a UserId.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface ICommonUserTaskIdentityResolver
{
    UserId Resolve(int commonUserId, ProjectData project);
}
