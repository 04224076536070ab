/*
 * Represents the outcomes of one administrative provider reconcile as records derived from an
 * abstract base. A caller tells outcomes apart by the concrete record type. One success record
 * carries data, and five other records each carry only a string code.
 */
using System;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>Result of one administrative provider reconcile use case.</summary>
public abstract record ReconcileExternalOrderGatewayStatusResult;

/// <summary>
/// The only outcome that carries data beyond a code: the outbox state paired with its entity
/// version.
/// </summary>
public sealed record ReconcileExternalOrderGatewayStatusReady(
    ExternalOrderOutboxState State,
    EntityVersion Version) : ReconcileExternalOrderGatewayStatusResult;

public sealed record ReconcileExternalOrderGatewayStatusBlocked(string Code) : ReconcileExternalOrderGatewayStatusResult;

public sealed record ReconcileExternalOrderGatewayStatusConflict(string Code) : ReconcileExternalOrderGatewayStatusResult;

public sealed record ReconcileExternalOrderGatewayStatusUnavailable(string Code) : ReconcileExternalOrderGatewayStatusResult;

public sealed record ReconcileExternalOrderGatewayStatusCancelled(string Code) : ReconcileExternalOrderGatewayStatusResult;

public sealed record ReconcileExternalOrderGatewayStatusOutcomeUnknown(string Code) : ReconcileExternalOrderGatewayStatusResult;
