/*
 * Represents the outcome of a task interaction as either a ready snapshot or a denial carrying a
 * code.
 */
namespace ProgressBoard.Application.Tasks;

public abstract record TaskInteractionResult;

public sealed record TaskInteractionReady(TaskInteractionSnapshot Snapshot) : TaskInteractionResult;

public sealed record TaskInteractionDenied(string Code) : TaskInteractionResult;
