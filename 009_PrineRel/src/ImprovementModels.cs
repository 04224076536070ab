using System.ComponentModel.DataAnnotations;

namespace PrineRel;

/// <summary>
/// Screenshot and marks are null when absent, not empty.
/// </summary>
public sealed record ImprovementEntry(
    string ImprovementId,
    string OperationId,
    string AppId,
    string ScreenId,
    string Category,
    string Message,
    string AuthorUserId,
    string CreatedAtUtc,
    string Status,
    string Answer,
    string AnsweredAtUtc,
    string? CapturePngBase64 = null,
    IReadOnlyList<ImprovementMark>? Marks = null,
    string Priority = "重要");

public sealed record ImprovementMark(double X, double Y, double Width, double Height, string? Comment);

/// <summary>
/// Priority defaults to the same literal as in ImprovementEntry, so both shapes agree when a caller
/// omits it.
/// </summary>
public sealed record SubmitImprovementRequest(
    string OperationId,
    string ScreenId,
    string Category,
    string Message,
    string? CapturePngBase64 = null,
    IReadOnlyList<ImprovementMark>? Marks = null,
    string Priority = "重要");

public sealed record AnswerImprovementRequest(string Status, string Answer);
