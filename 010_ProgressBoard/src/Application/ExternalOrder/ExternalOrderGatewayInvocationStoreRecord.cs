/*
 * Defines immutable records for storing a gateway invocation: a composite key, a receipt of the
 * outcome, ledger, outbox state change and row counts, and a set of preparation results.
 */
namespace ProgressBoard.Application.ExternalOrder;

using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

/// <summary>
/// Record equality means two keys match only when all six values are equal, including the
/// fingerprint string.
/// </summary>
public sealed record ExternalOrderGatewayInvocationStoreKey(
    TenantId TenantId,
    ResourceId ProjectId,
    UserId Worker,
    Guid OutboxId,
    OperationId OperationId,
    string IntentFingerprint);

/// <summary>
/// Holding both outbox states lets a caller compare them to see whether the state changed.
/// </summary>
public sealed record ExternalOrderGatewayInvocationStoreReceipt(
    ExternalOrderGatewayInvocationStoreOutcome Outcome,
    ExternalOrderGatewayInvocationLedger Ledger,
    ExternalOrderOutboxState PreviousState,
    ExternalOrderOutboxState CurrentState,
    int InvocationRows,
    int EventRows,
    int AuditRows,
    int MailRows);

/// <summary>
/// A caller tells the outcomes apart by their concrete subtype.
/// </summary>
public abstract record PrepareExternalOrderGatewayInvocationResult;

/// <summary>
/// Only this case carries an invocation id, region and version; the other three carry just a code.
/// </summary>
public sealed record PrepareExternalOrderGatewayInvocationReady(
    Guid InvocationId,
    string RegionCode,
    EntityVersion Version) : PrepareExternalOrderGatewayInvocationResult;

public sealed record PrepareExternalOrderGatewayInvocationBlocked(string Code)
    : PrepareExternalOrderGatewayInvocationResult;

public sealed record PrepareExternalOrderGatewayInvocationConflict(string Code)
    : PrepareExternalOrderGatewayInvocationResult;

public sealed record PrepareExternalOrderGatewayInvocationUnavailable(string Code)
    : PrepareExternalOrderGatewayInvocationResult;
