/*
 * Declares three immutable mail records (an incoming message, a history item and an activity
 * entry), whose kinds and timestamps are plain strings.
 */
namespace PrineRel;

/// <summary>
/// To and Cc default to null, so callers may omit them.
/// </summary>
public sealed record IncomingMail(
    string MessageId,
    string ConversationId,
    string From,
    string Subject,
    string Body,
    string? To = null,
    string? Cc = null);

public sealed record MailHistoryItem(
    string MessageId,
    string Kind,
    string From,
    string To,
    string? Cc,
    string? Bcc,
    string Subject,
    string Body,
    string OccurredAtUtc);

public sealed record MailActivity(
    string MessageId,
    string EmailAddress,
    string Direction,
    string Subject,
    string Body,
    string OccurredAtUtc,
    string Source);
