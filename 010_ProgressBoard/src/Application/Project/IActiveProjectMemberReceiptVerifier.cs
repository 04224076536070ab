/*
 * Works like the common user verifier but also binds the receipt to a project, with the caller
 * passing the instant to check against.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Project;

public interface IActiveProjectMemberReceiptVerifier
{
    bool Verify(
        ActiveProjectMemberReceipt receipt,
        TenantId tenant,
        ResourceId project,
        DateTimeOffset now);
}
