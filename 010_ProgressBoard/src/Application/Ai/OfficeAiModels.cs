/*
 * Immutable records hold a parsed AI reply for office edits, the tally from applying its edits,
 * and the final outcome message and log.
 */
using System.Text.Json;

namespace ProgressBoard.Application.Ai;

public sealed record OfficeAiReply(
    string? Action, string? File,
    IReadOnlyList<OfficeEdit>? Edits,
    string? Summary,
    string? Format, string? Title,
    JsonElement? Content, string? Body);

public sealed record OfficeApplyResult(int Applied, IReadOnlyList<string> UnknownIds, string Problem)
{
    /// <summary>
    /// Success depends only on Problem being empty; Applied and UnknownIds play no part.
    /// </summary>
    public bool Ok => Problem.Length == 0;
}

public sealed record OfficeOutcome(bool Handled, string? OfficePath, string Message, string Log);
