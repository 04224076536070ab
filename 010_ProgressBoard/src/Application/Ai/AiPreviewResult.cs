/*
 * Bundles the AI preview's answers, an optional draft id and the draft's bytes.
 */
namespace ProgressBoard.Application.Ai;

public sealed record AiPreviewResult(
    IReadOnlyList<AiAnswerView> Answers,
    GeneratedDraftId? DraftId,
    ReadOnlyMemory<byte> DraftBytes);
