using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// Composite key for middle-ID reservation.
///
/// TenantId + Actor + Command + OperationId together identify the
/// reservation, so that two COMMANDS sharing the same OperationId but
/// different actors/tenants/commands don't collide.
/// IntentFingerprint is included so a same-key retry with a DIFFERENT
/// intent does not compare equal to the existing key.
///
/// The key identifies a manager-side ALLOCATION INTENT — every
/// field is immutable for the lifetime of a reservation. The result
/// of a reservation lives on <see cref="MiddleIdReservation"/>.
/// </summary>
public sealed record MiddleIdReservationKey(
    TenantId TenantId,
    UserId Actor,
    string Command,
    OperationId OperationId,
    string IntentFingerprint);
