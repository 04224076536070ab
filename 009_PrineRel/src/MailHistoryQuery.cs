/*
 * Declares a paged mail history query record and an exception type for draft conflicts.
 */
namespace PrineRel;

/// <summary>
/// When left out, paging starts at offset zero with fifty items per page.
/// </summary>
public sealed record MailHistoryRequest(
    string PartnerId,
    string BranchId,
    string? ContactId,
    string? Email,
    bool IsPeerTest,
    int Offset = 0,
    int PageSize = 50);

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that base type also catch it.
/// </summary>
public sealed class DraftConflictException : InvalidOperationException
{
    public DraftConflictException(string message) : base(message)
    {
    }
}
