/*
 * Immutable record of an approval decision: approver, request hash and two timestamps.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed record PackageApprovalReceipt(
    string ApprovalRequestHash,
    DateTimeOffset ApprovedAtUtc,
    string ApproverUserId,
    string Decision,
    DateTimeOffset ReceiptExpiresAtUtc
);
