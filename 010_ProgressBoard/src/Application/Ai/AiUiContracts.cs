/*
 * Immutable records describing AI workspace state for display, plus three commands, each carrying
 * a CommandContext, for choosing a provider, sending a prompt and cancelling a run.
 */
using ProgressBoard.Application.Common;

namespace ProgressBoard.Application.Ai;

/// <summary>
/// Wrapping the Guid keeps draft ids from being mixed with other Guid-based ids at compile time.
/// </summary>
public readonly record struct GeneratedDraftId(Guid Value);

public sealed record AiProviderOption(AiProviderId ProviderId, string DisplayName, bool Enabled, string CapabilitySummary);

public sealed record AiAnswerView(AiProviderId ProviderId, string AnswerText, string ModelDisplay, bool IsFallback);

public sealed record AiWorkspaceSnapshot(
    string ContextSummary,
    AiProviderId? SelectedProviderId,
    IReadOnlyList<AiProviderOption> Providers,
    AiRequestId? CurrentRequestId,
    AiRunState RunState,
    IReadOnlyList<AiAnswerView> Answers,
    GeneratedDraftId? GeneratedDraftId,
    bool SaveAllowed,
    bool PreviewOnly);

public sealed record SelectAiProviderCommand(CommandContext Context, AiProviderId ProviderId);
/// <summary>
/// Carries its own provider id rather than relying on the snapshot's selected provider.
/// </summary>
public sealed record SendAiPromptCommand(CommandContext Context, AiProviderId ProviderId, string PromptText);
/// <summary>
/// Cancellation targets one request by id, not a provider.
/// </summary>
public sealed record CancelAiRunCommand(CommandContext Context, AiRequestId RequestId);
