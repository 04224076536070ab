/*
 * Carries rule-binding authority data as immutable records: a query names the requested runtime
 * context and required capability codes, and a resolution pairs a status with a snapshot.
 */
using System;
using System.Collections.Generic;
using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.Markdown
{
    public sealed record RuleBindingAuthorityQuery(
        RuleBindingRequestContext Context,
        RuntimeScreenContext RequestedRuntimeContext,
        IReadOnlyList<string> RequiredCapabilityCodes);

    /// <summary>
    /// Only stores session state and timestamps, with no expiry or activity check here; record
    /// equality compares CapabilityEvidence by reference.
    /// </summary>
    public sealed record RuleBindingAuthoritySnapshot(
        MarkdownTenantId TenantId,
        MarkdownActorUserId ActorUserId,
        MarkdownSessionId SessionId,
        bool SessionActive,
        DateTimeOffset AuthorityTimeUtc,
        DateTimeOffset SessionExpiresAtUtc,
        RuntimeScreenContext RuntimeContext,
        string SessionGeneration,
        string AclSnapshotHash,
        IReadOnlyList<RuleBindingCapabilityEvidence> CapabilityEvidence);

    public sealed record RuleBindingAuthorityResolution(
        RuleBindingAuthorityStatus Status,
        RuleBindingAuthoritySnapshot Snapshot);
}
