/*
 * Declares the run states an AI operation can report and a contract for publishing a generated
 * draft's bytes under a save scope, answering with a service result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ProgressBoard.Application.Ai;

public enum AiRunState { Idle, Queued, Running, Completed, Failed, Cancelled, OutcomeUnknown }

public interface IAiGeneratedDraftPublisher
{
    Task<ProgressBoard.Application.Common.ServiceResult<ProgressBoard.Application.Common.UnitValue>> PublishAsync(
        ProgressBoard.Application.Common.CommandContext context, GeneratedDraftId draftId,
        ProgressBoard.Core.Identity.ResourceId saveScopeId, ReadOnlyMemory<byte> bytes,
        CancellationToken cancellationToken);
}
