/*
 * Declares the key for one external-order store call and the receipt it returns, with the outcome,
 * the snapshot and counts of physical mutations, mail rows and outbox rows.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record ExternalOrderStoreKey(
    TenantId TenantId,
    ResourceId ProjectId,
    ExternalOrderId OrderId,
    UserId Actor,
    string Command,
    OperationId OperationId,
    EntityVersion ExpectedVersion,
    string IntentFingerprint);

public sealed record ExternalOrderStoreReceipt(
    ExternalOrderStoreOutcome Outcome,
    ExternalOrderAuthoritySnapshot Snapshot,
    string IntentFingerprint,
    int PhysicalMutationCount,
    int MailRows,
    int OutboxRows);
