/*
 * Carries the request context and parsed document into import-preview preparation.
 */
using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.Markdown;

public sealed record PrepareMarkdownImportPreviewRequest(
    MarkdownRequestContext Context,
    ParsedMarkdownDocument Document);
