/*
 * Records for stored improvement entries, their submit and answer requests, and optional marks on
 * a captured image, plus a static check on submissions that throws InvalidDataException with a
 * user-facing message. The check runs in order: operation id, then screen and category, then
 * message, so only the first failure is reported.
 */
using System.ComponentModel.DataAnnotations;

namespace PrineRel;

/// <summary>
/// Entry timestamps are kept as strings, and Priority defaults to the same literal as in
/// SubmitImprovementRequest.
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

public sealed record SubmitImprovementRequest(
    string OperationId,
    string ScreenId,
    string Category,
    string Message,
    string? CapturePngBase64 = null,
    IReadOnlyList<ImprovementMark>? Marks = null,
    string Priority = "重要");

public sealed record AnswerImprovementRequest(string Status, string Answer);

/// <summary>The checks an improvement request passes before it is queued or sent.</summary>
public static class ImprovementStore
{
    /// <summary>
    /// The operation id must be a GUID; screen, category and message must be given, the message
    /// within 2000 characters.
    /// </summary>
    public static void ValidateRequest(SubmitImprovementRequest request)
    {
        // An all-zero GUID parses but is rejected.
        if (!Guid.TryParse(request.OperationId, out var operation) || operation == Guid.Empty)
            throw new InvalidDataException("受付操作を確認できません。画面を再表示してください。");
        if (string.IsNullOrWhiteSpace(request.ScreenId) || string.IsNullOrWhiteSpace(request.Category))
            throw new InvalidDataException("画面と種別を確認できません。");
        // Null becomes empty and trimming comes first, so a message of only spaces has length 0
        // and fails. A 2005-character message with five leading spaces passes.
        var message = (request.Message ?? "").Trim();
        if (message.Length is < 1 or > 2000)
            throw new InvalidDataException("内容を1～2000文字で入力してください。");
    }
}
