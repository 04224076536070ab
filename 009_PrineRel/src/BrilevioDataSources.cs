/*
 * Immutable records for an improvement entry, a submission result with a replay flag, and an
 * outbox entry pairing a request with its state and last error.
 */
namespace PrineRel;

public sealed record A08ImprovementItem(
    Guid ImprovementId,
    Guid TenantId,
    Guid UserId,
    string CompanyName,
    string UserName,
    string ProductId,
    string ScreenId,
    DateTime OccurredAtUtc,
    string Category,
    string Body,
    string Status,
    string AdminReply,
    string HandledBy,
    DateTime? HandledAtUtc);

public sealed record A08ImprovementResult(
    bool Allowed,
    string Code,
    A08ImprovementItem? Item,
    bool Replayed);

/// <summary>
/// Time, ID and state are kept as plain strings here.
/// </summary>
public sealed record A08OutboxEntry(
    SubmitImprovementRequest Request,
    string OccurredAtUtc,
    string ImprovementId,
    string State,
    string LastError);
