using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>Live store receipt for versioned provider outbox reconcile effects.</summary>
public sealed record ExternalOrderProviderReconcileStoreReceipt(
    ExternalOrderProviderReconcileStoreOutcome Outcome,
    ExternalOrderProviderReconciliationLedger Ledger,
    int OutboxRows,
    int EventRows,
    int AuditRows,
    int MailRows);
