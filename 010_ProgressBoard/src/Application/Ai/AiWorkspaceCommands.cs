/*
 * Declares the AI workspace commands and the authority and provider pair behind Seven
 * consultations. Every command except download and copy returns a refreshed AiWorkspaceSnapshot
 * inside a ServiceResult; download yields bytes and copy yields text. Reauthorize builds the
 * SevenAuthorityReceipt that both TryInitialize and Ask take.
 */
using ProgressBoard.Application.Common;

namespace ProgressBoard.Application.Ai;

public interface IAiWorkspaceCommands
{
    Task<ServiceResult<AiWorkspaceSnapshot>> SelectProviderAsync(SelectAiProviderCommand command, CancellationToken cancellationToken);
    Task<ServiceResult<AiWorkspaceSnapshot>> SendPromptAsync(SendAiPromptCommand command, CancellationToken cancellationToken);
    Task<ServiceResult<AiWorkspaceSnapshot>> CancelAsync(CancelAiRunCommand command, CancellationToken cancellationToken);
    Task<ServiceResult<AiWorkspaceSnapshot>> CompareAsync(CompareAiAnswersCommand command, CancellationToken cancellationToken);
    Task<ServiceResult<AiWorkspaceSnapshot>> PreviewAsync(PreviewGeneratedDraftCommand command, CancellationToken cancellationToken);
    Task<ServiceResult<AiWorkspaceSnapshot>> SaveAsync(SaveGeneratedDraftCommand command, CancellationToken cancellationToken);
    /// <summary>
    /// Returns ReadOnlyMemory&lt;byte&gt; rather than a snapshot, so callers get the draft content
    /// itself and no workspace state.
    /// </summary>
    Task<ServiceResult<ReadOnlyMemory<byte>>> DownloadAsync(DownloadGeneratedDraftCommand command, CancellationToken cancellationToken);
    Task<ServiceResult<string>> CopyAsync(CopyAiAnswerCommand command, CancellationToken cancellationToken);
}

public interface ISevenConsultationAuthority
{
    SevenAuthorityReceipt Reauthorize(string sessionHandle, int commonUserId, string generation, string projectId);
}

public interface ISevenConsultationProvider
{
    /// <summary>
    /// Reports failure through its bool result and passes the reason back in the out parameter.
    /// </summary>
    bool TryInitialize(SevenAuthorityReceipt receipt, out string reason);
    SevenConsultationResult Ask(SevenAuthorityReceipt receipt, string businessSummary);
    void Clear();
}
