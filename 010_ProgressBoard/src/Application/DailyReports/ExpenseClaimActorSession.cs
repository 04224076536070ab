/*
 * Holds the tenant, user, device and generation values of an actor session for expense claim
 * writes.
 */
namespace ProgressBoard.Application.DailyReports;

public sealed record ExpenseClaimActorSession(
    Guid TenantId,
    Guid ActorId,
    int CommonUserId,
    Guid DeviceId,
    long SessionGeneration,
    long DeviceGeneration,
    string AppId,
    string Entitlement,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// String equality here is ordinal and case-sensitive, so AppId or Entitlement values that
    /// differ only in case fail; ExpiresAtUtc is not checked here.
    /// </summary>
    public bool IsComplete =>
        TenantId != Guid.Empty &&
        ActorId != Guid.Empty &&
        CommonUserId > 0 &&
        DeviceId != Guid.Empty &&
        SessionGeneration > 0 &&
        DeviceGeneration > 0 &&
        AppId == "brilevio.progressboard" &&
        Entitlement == "PM";
}
