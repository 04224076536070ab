/*
 * These records are the closed set of results one gateway execution can return. Ready carries the
 * invocation id, the outbox state it reached and its new version. Blocked, Conflict, Unavailable
 * and Cancelled carry only a code string saying why the run stopped.
 */
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public abstract record ExecuteExternalOrderGatewayInvocationResult;
public sealed record ExecuteExternalOrderGatewayInvocationReady(Guid InvocationId, ExternalOrderOutboxState State, EntityVersion Version) : ExecuteExternalOrderGatewayInvocationResult;
public sealed record ExecuteExternalOrderGatewayInvocationBlocked(string Code) : ExecuteExternalOrderGatewayInvocationResult;
public sealed record ExecuteExternalOrderGatewayInvocationConflict(string Code) : ExecuteExternalOrderGatewayInvocationResult;
public sealed record ExecuteExternalOrderGatewayInvocationUnavailable(string Code) : ExecuteExternalOrderGatewayInvocationResult;
public sealed record ExecuteExternalOrderGatewayInvocationCancelled(string Code) : ExecuteExternalOrderGatewayInvocationResult;
