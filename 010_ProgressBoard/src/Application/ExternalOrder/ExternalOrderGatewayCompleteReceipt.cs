/*
 * Carries what the store reports after a completion: the outcome, the result ledger and the row
 * counts written.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record ExternalOrderGatewayCompleteReceipt(
    ExternalOrderGatewayCompleteOutcome Outcome,
    ExternalOrderGatewayResultLedger Ledger,
    int ResultRows,
    int EventRows,
    int AuditRows,
    int MailRows);
