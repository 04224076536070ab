using System;
using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.Markdown;

/// <summary>Request scope used by the one-shot Markdown reference authorization contract.</summary>
public sealed record MarkdownReferenceAuthorizationRequest(
    MarkdownRequestContext Context,
    ParsedMarkdownDocument Document);

/// <summary>Represents either one authorized reference snapshot or one server-owned failure.</summary>
public sealed record MarkdownReferenceAuthorizationResult(
    MarkdownReferenceAuthorizationSnapshot Snapshot,
    MarkdownApplicationFailure Failure)
    {
        /// <summary>
        /// Success needs a snapshot and no failure together; a result carrying both, or neither,
        /// reads as not successful, so callers must check this flag rather than test Snapshot
        /// alone. The positional constructor does not reject either mixed shape, so whoever builds
        /// the result keeps exactly one of the two set.
        /// </summary>
        public bool IsSuccess => Snapshot is not null && Failure is null;
    }

/// <summary>Server-owned values bound to the subsequent authorized persistence write.</summary>
public sealed record ServerOwnedMarkdownValues(
    Guid DocumentId,
    Guid NodeId,
    string NodeType,
    string EntityId,
    ulong SourceVersion,
    ulong TargetVersion,
    string State,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string EventCursor,
    string RetentionClass,
    string ContentHash,
    string AttachmentManifestHash);

/// <summary>Request scope for the one-shot import authorization contract.</summary>
public sealed record MarkdownImportAuthorityRequest(
    MarkdownRequestContext Context,
    string DraftHash,
    string AttachmentManifestHash);

/// <summary>The authorized plan for one-shot import work.</summary>
public sealed record MarkdownImportAuthoritySnapshot(
    bool IsAvailable,
    MarkdownTenantId TenantId,
    MarkdownProjectId ProjectId,
    MarkdownScopeId ScopeId,
    ulong CurrentSourceVersion,
    ulong NextTargetVersion,
    string AclSnapshotHash,
    ServerOwnedMarkdownValues ServerOwnedValues);
