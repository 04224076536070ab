/*
 * Defines the immutable shapes passed around Markdown parsing: the request bytes and policy, the
 * parsed document with its canonical UTF-8 forms, hashes and unresolved references, a located
 * failure, and a rule source that wraps a parsed document. MarkdownParseResult can only be built
 * through Succeed or Fail, and its constructor rejects any mix of success and failure fields.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed record ParsedMarkdownDocument(
    MarkdownFrontmatter Frontmatter,
    MarkdownAstNode Root,
    ReadOnlyMemory<byte> CanonicalUtf8,
    ReadOnlyMemory<byte> CanonicalBodyUtf8,
    IReadOnlyList<UnresolvedNodeReference> NodeReferences,
    IReadOnlyList<UnresolvedAttachmentReference> AttachmentReferences,
    string ContentHash,
    string AttachmentManifestHash);

public sealed record MarkdownParseFailure(
    ParseFailureCode Code,
    SourceSpan Span,
    string? Field = null);

public sealed record MarkdownParseRequest(
    ReadOnlyMemory<byte> Utf8,
    MarkdownParsePolicy Policy,
    DocumentDirection ExpectedDirection);

public sealed class MarkdownParseResult
{
    private MarkdownParseResult(
        bool success,
        ParsedMarkdownDocument? document,
        System.Collections.Immutable.ImmutableArray<UnresolvedMarkdownReference> unresolvedReferences,
        ParseFailureCode? failureCode)
    {
        // A success needs a document, an initialized reference array (it may be empty) and no
        // failure code.
        var successShape = success && document is not null && !unresolvedReferences.IsDefault && failureCode is null;
        // A failure needs no document, an initialized but empty reference array and a defined
        // failure code, so a failed result never carries partial references.
        var failureShape = !success && document is null && !unresolvedReferences.IsDefault && unresolvedReferences.IsEmpty &&
            failureCode is { } code && Enum.IsDefined(code);
        if (!successShape && !failureShape)
        {
            throw new ArgumentException("Markdown parse result invariant is invalid.");
        }

        Success = success;
        Document = document;
        UnresolvedReferences = unresolvedReferences;
        FailureCode = failureCode;
    }

    public bool Success { get; }

    /// <summary>
    /// Reads the same value as Success.
    /// </summary>
    public bool IsSuccess => Success;

    public ParsedMarkdownDocument? Document { get; }

    public System.Collections.Immutable.ImmutableArray<UnresolvedMarkdownReference> UnresolvedReferences { get; }

    public ParseFailureCode? FailureCode { get; }

    internal static MarkdownParseResult Succeed(
        ParsedMarkdownDocument document,
        System.Collections.Immutable.ImmutableArray<UnresolvedMarkdownReference> unresolvedReferences)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A default ImmutableArray has no backing array, so this is checked here to name the
        // parameter instead of hitting the constructor's generic invariant error.
        if (unresolvedReferences.IsDefault)
        {
            throw new ArgumentException("Unresolved references must be initialized.", nameof(unresolvedReferences));
        }

        return new MarkdownParseResult(true, document, unresolvedReferences, null);
    }

    internal static MarkdownParseResult Fail(ParseFailureCode failureCode)
    {
        // Rejects integers cast to ParseFailureCode that match no named member, for example a code
        // read from outside the enum's range.
        if (!Enum.IsDefined(failureCode))
        {
            throw new ArgumentOutOfRangeException(nameof(failureCode), failureCode, "Failure code must be defined.");
        }

        return new MarkdownParseResult(
            false,
            null,
            System.Collections.Immutable.ImmutableArray<UnresolvedMarkdownReference>.Empty,
            failureCode);
    }
}

public sealed record MarkdownRuleSource(
    string? RuleId,
    string Scope,
    string RuleType,
    int Priority,
    bool IsP0,
    ParsedMarkdownDocument Document,
    IReadOnlyList<string> Includes,
    IReadOnlyList<string> DependsOn);
