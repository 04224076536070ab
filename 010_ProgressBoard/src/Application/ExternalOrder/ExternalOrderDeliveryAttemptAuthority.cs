using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
///     Atomic delivery-attempt state read inside one external-order outbox authority boundary.
/// </summary>
/// <param name="Ledger">Durable bounded attempt counters.</param>
/// <param name="State">Current outbox state.</param>
/// <param name="AuthorityFingerprint">Deterministic fingerprint captured with the read.</param>
public sealed record ExternalOrderDeliveryAttemptAuthority(
    ExternalOrderDeliveryAttemptLedger Ledger,
    ExternalOrderOutboxState State,
    string AuthorityFingerprint);
