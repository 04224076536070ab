/*
 * Immutable record holding the inputs for accepting one project invite: the session, project
 * scope, operation id, and the invite's id, version and target receipt.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Project;

public sealed record AcceptProjectInviteRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    ResourceId InviteId,
    EntityVersion InviteVersion,
    ActiveCommonUserReceipt TargetReceipt);
