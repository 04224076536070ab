/*
 * Holds eight delegates that build the AI workspace commands, some from an argument such as an
 * object or a prompt string, for UI adapters to call.
 */
namespace ProgressBoard.Application.UiAdapters;

using ProgressBoard.Application.Ai;

public sealed record AiWorkspaceUiCommandFactories(
    Func<object, SelectAiProviderCommand> SelectProvider,
    Func<string, SendAiPromptCommand> SendPrompt,
    Func<CancelAiRunCommand> Cancel,
    Func<CompareAiAnswersCommand> Compare,
    Func<PreviewGeneratedDraftCommand> Preview,
    Func<object, SaveGeneratedDraftCommand> Save,
    Func<DownloadGeneratedDraftCommand> Download,
    Func<object, CopyAiAnswerCommand> Copy);
