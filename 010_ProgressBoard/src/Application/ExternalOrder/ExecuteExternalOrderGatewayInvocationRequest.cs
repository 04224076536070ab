/*
 * These records hold the inputs for running one invocation from an order outbox entry, and the
 * ledger, outbox state and fingerprint read as its authority.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record ExecuteExternalOrderGatewayInvocationRequest(ActiveSession Session,ResourceKey Scope,Guid OutboxId,Guid InvocationId,OperationId OperationId,EntityVersion ExpectedVersion);
public sealed record ExternalOrderGatewayInvocationAuthority(ExternalOrderGatewayInvocationLedger Ledger,ExternalOrderOutboxState State,string AuthorityFingerprint);
