namespace ProgressBoard.Application.Markdown;

/// <summary>
/// One reference to resolve; a requested version of 0 accepts whatever version is stored.
/// </summary>
public sealed record MarkdownReferenceLookup(MarkdownReferenceKind Kind, Guid TargetId, ulong RequestedVersion);

/// <summary>All lookups of one document, resolved in one call for the request's session and scope.</summary>
public sealed record MarkdownReferenceBatchRequest(
    MarkdownTenantId TenantId,
    MarkdownActorUserId ActorUserId,
    MarkdownSessionId SessionId,
    MarkdownProjectId ProjectId,
    MarkdownScopeId ScopeId,
    IReadOnlyList<MarkdownReferenceLookup> Lookups);

/// <summary>What the reference authority found for a target, at the version it holds now.</summary>
public abstract record MarkdownResolvedReferenceEvidence(ulong ActualVersion);

public sealed record MarkdownResolvedNodeEvidence(ulong ActualVersion) : MarkdownResolvedReferenceEvidence(ActualVersion);

/// <summary>The attachment scan policy in force for a request; a clean scan counts only under it.</summary>
public sealed record MarkdownAttachmentScanPolicy(string PolicyId, int Version);

/// <summary>
/// The session as the authority sees it at AuthorityTimeUtc, with the hash of the access-control
/// snapshot that its decisions rest on.
/// </summary>
public sealed record MarkdownSessionSnapshot(
    MarkdownTenantId TenantId,
    MarkdownActorUserId ActorUserId,
    MarkdownSessionId SessionId,
    MarkdownProjectId ProjectId,
    MarkdownScopeId ScopeId,
    bool IsActive,
    string SessionGeneration,
    string AclSnapshotHash,
    DateTimeOffset AuthorityTimeUtc,
    DateTimeOffset SessionExpiresAtUtc);

/// <summary>Media types a Markdown attachment may have (v1); the Office Open XML ones need a verified container.</summary>
public static class MarkdownAttachmentPolicyV1
{
    public static IReadOnlySet<string> OoxmlMediaTypes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        "application/vnd.openxmlformats-officedocument.presentationml.presentation",
    };
    public static IReadOnlySet<string> MediaTypes { get; } = new HashSet<string>(OoxmlMediaTypes.Concat(new[] { "application/pdf", "image/png", "image/jpeg", "text/plain" }), StringComparer.Ordinal);
}
