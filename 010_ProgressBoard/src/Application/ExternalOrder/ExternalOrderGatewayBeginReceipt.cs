/*
 * Carries what the store reports after a begin: the outcome, the begin ledger, the dispatch grant
 * and the row counts written.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record ExternalOrderGatewayBeginReceipt(
    ExternalOrderGatewayBeginOutcome Outcome,
    ExternalOrderGatewayBeginLedger Ledger,
    IExternalOrderSealedDispatchGrant Grant,
    int BeginRows,
    int EventRows,
    int AuditRows,
    int MailRows);
