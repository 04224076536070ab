/*
 * Declares the AI workspace read side and the preview runner: RunAsync takes a provider and
 * prompt, and CancelAsync targets a run by its AiRequestId.
 */
using ProgressBoard.Application.Common;

namespace ProgressBoard.Application.Ai;

public interface IAiWorkspaceQuery
{
    Task<ServiceResult<AiWorkspaceSnapshot>> GetAsync(QueryContext context, CancellationToken cancellationToken);
}

public interface IAiPreviewRunner
{
    Task<ServiceResult<AiPreviewResult>> RunAsync(
        CommandContext context,
        AiProviderId provider,
        string prompt,
        CancellationToken cancellationToken);

    Task<ServiceResult<UnitValue>> CancelAsync(
        CommandContext context,
        AiRequestId requestId,
        CancellationToken cancellationToken);
}

public enum SevenSessionState
{
    /// <summary>
    /// Disabled is 0, so an unset SevenSessionState reads as Disabled.
    /// </summary>
    Disabled,
    Ready,
    Unavailable,
    Revoked
}
