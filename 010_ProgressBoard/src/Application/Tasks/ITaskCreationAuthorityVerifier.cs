/*
 * One Verify overload checks a middle task authority receipt against a middle resource; the other
 * checks an active task member receipt against a user.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Tasks;

public interface ITaskCreationAuthorityVerifier
{
    bool Verify(MiddleTaskAuthorityReceipt receipt, TenantId tenant, ResourceId project, ResourceId middle, DateTimeOffset now);

    bool Verify(ActiveTaskMemberReceipt receipt, TenantId tenant, ResourceId project, UserId user, DateTimeOffset now);
}
