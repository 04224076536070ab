/*
 * Holds a queue-store outcome with its snapshot, outbox entry, intent fingerprint, and counts of
 * order mutations plus outbox, audit and event rows.
 */
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record ExternalOrderQueueStoreReceipt(
    ExternalOrderQueueStoreOutcome Outcome,
    ExternalOrderNotificationQueueSnapshot Snapshot,
    ExternalOrderSafeOutboxEntry Outbox,
    string IntentFingerprint,
    int OrderMutationCount,
    int OutboxRows,
    int AuditRows,
    int EventRows);
