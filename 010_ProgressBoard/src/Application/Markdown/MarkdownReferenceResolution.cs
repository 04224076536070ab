/*
 * Immutable result of resolving a lookup: resolved kind, tenant, project, separate scope,
 * existence and read flags, plus evidence.
 */
namespace ProgressBoard.Application.Markdown;

public sealed record MarkdownReferenceResolution(
    MarkdownReferenceLookup Lookup,
    MarkdownReferenceKind ResolvedKind,
    MarkdownTenantId TenantId,
    MarkdownProjectId ProjectId,
    bool IsWithinRequestedScope,
    bool Exists,
    bool CanRead,
    MarkdownResolvedReferenceEvidence Evidence);
