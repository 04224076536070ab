/*
 * Declares two immutable records: the input for requeueing an external-order outbox entry under a
 * session, scope, claim and lease epoch, and the key identifying that requeue in the store.
 */
using ProgressBoard.Core.Identity; using ProgressBoard.Core.Session; using ProgressBoard.Domain.Common;
namespace ProgressBoard.Application.ExternalOrder;
public sealed record RequeueExternalOrderOutboxRequest(ActiveSession Session,ResourceKey Scope,Guid OutboxId,Guid ClaimId,long LeaseEpoch,OperationId OperationId,EntityVersion ExpectedVersion,ExternalOrderRequeueReason Reason);
public sealed record ExternalOrderRequeueStoreKey(TenantId TenantId,ResourceId ProjectId,UserId Actor,Guid OutboxId,OperationId OperationId,string Command,string IntentFingerprint);
