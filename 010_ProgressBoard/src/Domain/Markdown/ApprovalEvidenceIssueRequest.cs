/*
 * Bundles an approval event identifier with its expected event version, expected request hash and
 * an operation identifier.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
namespace ProgressBoard.Domain.Markdown;
internal sealed record ApprovalEvidenceIssueRequest(string ApprovalEventId, ulong ExpectedEventVersion,
    string ExpectedApprovalRequestHash, string OperationId);
