/*
 * Two Verify overloads check project master and customer authority selection receipts against a
 * tenant and a caller-supplied time.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Project;

public interface IProjectCreationReceiptVerifier
{
    bool Verify(ProjectMasterSelectionReceipt receipt, TenantId tenant, DateTimeOffset now);

    bool Verify(CustomerAuthoritySelectionReceipt receipt, TenantId tenant, DateTimeOffset now);
}
