/*
 * Answers synchronously whether a common user id is an active member of a project.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface ITaskInteractionProjectMembershipReader
{
    bool IsActiveMember(TenantId tenant, ResourceId project, int commonUserId);
}
