/*
 * Reports a preparation outcome; success requires a preview and no failure, with replay flagged
 * separately.
 */
namespace ProgressBoard.Application.Markdown;

public sealed record PrepareMarkdownImportPreviewResult(
    MarkdownImportPreview? Preview,
    MarkdownApplicationFailure? Failure,
    bool IsReplay)
{
    public bool IsSuccess => Preview is not null && Failure is null;
}
