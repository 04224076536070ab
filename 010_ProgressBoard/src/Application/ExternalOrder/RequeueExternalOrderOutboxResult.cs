using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>Closed sanitized result for explicit manual-requeue transition.</summary>
public abstract record RequeueExternalOrderOutboxResult(string Code);

/// <summary>Blocked without authoritative side effect.</summary>
public sealed record RequeueExternalOrderOutboxBlocked(string Code) : RequeueExternalOrderOutboxResult(Code);

/// <summary>Exact fresh competing authority.</summary>
public sealed record RequeueExternalOrderOutboxConflict(string Code) : RequeueExternalOrderOutboxResult(Code);

/// <summary>Exact safe-Ready second receipt and incremented version committed once.</summary>
public sealed record RequeueExternalOrderOutboxReady(Guid OutboxId, EntityVersion CurrentVersion, int RequeueCount)
    : RequeueExternalOrderOutboxResult("EXT_REQUEUE_COMMITTED");

/// <summary>Clean no-write outage.</summary>
public sealed record RequeueExternalOrderOutboxUnavailable(string Code) : RequeueExternalOrderOutboxResult(Code);

/// <summary>Caller cancellation before or during authority reads without store calls.</summary>
public sealed record RequeueExternalOrderOutboxCancelled(string Code) : RequeueExternalOrderOutboxResult(Code);

/// <summary>Store or result evidence ambiguity with no further targeted local claim.</summary>
public sealed record RequeueExternalOrderOutboxOutcomeUnknown(string Code) : RequeueExternalOrderOutboxResult(Code);
