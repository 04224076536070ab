/*
 * Captures one rule-binding audit entry as an immutable positional record.
 */
using System.Collections.Generic;
using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.Markdown
{
    /// <summary>
    /// FailureCode is nullable, and record equality compares RuleIds by reference.
    /// </summary>
    public sealed record RuleBindingAuditRecord(
        string ActorUserId,
        string BindingManifestHash,
        string CanonicalRuleHash,
        SignedPolicyFailureCode? FailureCode,
        string OperationId,
        RuleBindingAuditResultCode ResultCode,
        IReadOnlyList<string> RuleIds,
        string RuntimeIdentityHash,
        string Fingerprint);
}
