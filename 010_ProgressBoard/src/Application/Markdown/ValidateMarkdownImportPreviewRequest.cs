/*
 * Bundles the context, parsed document and an optional protected token for preview validation.
 */
using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.Markdown;

public sealed record ValidateMarkdownImportPreviewRequest(
    MarkdownRequestContext Context,
    ParsedMarkdownDocument Document,
    string? ProtectedToken);
