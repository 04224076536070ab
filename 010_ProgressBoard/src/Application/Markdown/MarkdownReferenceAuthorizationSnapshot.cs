/*
 * Immutable records that pair a session snapshot with authorized references and a hash string.
 */
namespace ProgressBoard.Application.Markdown;

/// <summary>
/// Identifies one referenced target at a specific version.
/// </summary>
public sealed record AuthorizedMarkdownReference(MarkdownReferenceKind Kind, Guid TargetId, ulong Version);

public sealed record MarkdownReferenceAuthorizationSnapshot(
    MarkdownSessionSnapshot Session,
    IReadOnlyList<AuthorizedMarkdownReference> References,
    string ReferenceSnapshotHash);
