/*
 * Checks an active common user receipt against a tenant at a caller-supplied time and answers only
 * true or false.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Project;

public interface IActiveCommonUserReceiptVerifier
{
    bool Verify(
        ActiveCommonUserReceipt receipt,
        TenantId tenant,
        DateTimeOffset now);
}
