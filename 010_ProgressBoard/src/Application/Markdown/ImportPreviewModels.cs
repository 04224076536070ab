/*
 * Records that carry a Markdown import preview. A signed-token payload ties the preview to one
 * operation, tenant, actor, session, project and scope, along with hashes, source and target
 * versions, and an issue and expiry time. That payload sits beside the customer-editable and
 * server-owned values, and the stored form keeps it under its operation id and request
 * fingerprint.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ProgressBoard.Application.Markdown;

/// <summary>
/// The body is held as canonical UTF-8 bytes, not as a string.
/// </summary>
public sealed record CustomerEditableMarkdownValues(
    string Title,
    string Slug,
    ReadOnlyMemory<byte> CanonicalBodyUtf8);

public sealed record ImportPreviewTokenPayload(
    string Schema,
    MarkdownOperationId OperationId,
    MarkdownTenantId TenantId,
    MarkdownActorUserId ActorUserId,
    MarkdownSessionId SessionId,
    MarkdownProjectId ProjectId,
    MarkdownScopeId ScopeId,
    string SessionGeneration,
    string DraftHash,
    ulong SourceVersion,
    ulong TargetVersion,
    string ReferenceSnapshotHash,
    string AclSnapshotHash,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);

public sealed record MarkdownImportPreview(
    ImportPreviewTokenPayload Payload,
    CustomerEditableMarkdownValues CustomerValues,
    ServerOwnedMarkdownValues ServerValues,
    string ProtectedToken,
    string RequestFingerprint);

public sealed record StoredMarkdownImportPreview(
    MarkdownOperationId OperationId,
    string RequestFingerprint,
    MarkdownImportPreview Preview);

/// <summary>
/// Stored is nullable, so a commit result can carry a status with no stored preview.
/// </summary>
public sealed record ImportPreviewCommitResult(
    ImportPreviewCommitStatus Status,
    StoredMarkdownImportPreview? Stored);
