/*
 * Models the result of queueing an external order notification as record variants: the ready
 * variant carries the queue snapshot and outbox id, while the five others each carry a code and a
 * message.
 */
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Declares no members, so callers tell results apart by pattern matching on the derived type.
/// </summary>
public abstract record QueueExternalOrderNotificationResult;

public sealed record QueueExternalOrderNotificationReady(
    ExternalOrderNotificationQueueSnapshot Snapshot,
    Guid OutboxId) : QueueExternalOrderNotificationResult;

public sealed record QueueExternalOrderNotificationBlocked(
    string Code,
    string SafeMessage) : QueueExternalOrderNotificationResult;

public sealed record QueueExternalOrderNotificationConflict(
    string Code,
    string SafeMessage) : QueueExternalOrderNotificationResult;

public sealed record QueueExternalOrderNotificationUnavailable(
    string Code,
    string SafeMessage) : QueueExternalOrderNotificationResult;

public sealed record QueueExternalOrderNotificationCancelled(
    string Code,
    string SafeMessage) : QueueExternalOrderNotificationResult;

public sealed record QueueExternalOrderNotificationOutcomeUnknown(
    string Code,
    string SafeMessage) : QueueExternalOrderNotificationResult;
