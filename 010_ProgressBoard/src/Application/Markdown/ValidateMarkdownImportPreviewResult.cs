/*
 * Reports a validation outcome; success requires a preview and no failure, so a result carrying
 * both is not a success.
 */
namespace ProgressBoard.Application.Markdown;

public sealed record ValidateMarkdownImportPreviewResult(
    MarkdownImportPreview? Preview,
    MarkdownApplicationFailure? Failure)
{
    public bool IsSuccess => Preview is not null && Failure is null;
}
