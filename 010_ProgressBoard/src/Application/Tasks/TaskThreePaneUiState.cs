/*
 * Records holding the inputs a task interaction screen sends and the result state it shows.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
namespace ProgressBoard.Application.Tasks;
public sealed record TaskInteractionUiContext(ActiveSession Session,ResourceKey ProjectScope,ResourceId TaskId,UserId TargetUserId,EntityVersion ExpectedVersion);
/// <summary>
/// Snapshot is optional and defaults to null.
/// </summary>
public sealed record TaskThreePaneUiState(bool IsSuccess,string Message,TaskInteractionState InteractionState,EntityVersion Version,TaskInteractionSnapshot? Snapshot=null);
