/*
 * Models a reauthorized actor for new-project folder work and keeps a process-wide provider slot
 * that produces it. ReauthorizeAsync returns either Allow with a context or Deny with a code;
 * before Configure installs a provider, and after Clear, the slot denies every call.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Folder;

public sealed record NewProjectActorContext(
    TenantId Tenant,
    UserId User,
    Guid DeviceId,
    long SessionGeneration,
    long DeviceGeneration,
    string AuthorityVersion,
    DateTimeOffset ReauthorizedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string ReceiptFingerprint)
{
    public static NewProjectActorContext Empty { get; } = new(
        TenantId.None,
        UserId.None,
        Guid.Empty,
        0,
        0,
        string.Empty,
        default,
        default,
        string.Empty);

    /// <summary>
    /// Usable only when tenant and user are set, the device id is non-empty, both generations are
    /// positive, expiry follows reauthorization and the fingerprint has 64 characters; Empty fails
    /// on its zero generations.
    /// </summary>
    public bool IsUsable =>
        !Tenant.IsNone &&
        !User.IsNone &&
        DeviceId != Guid.Empty &&
        SessionGeneration > 0 &&
        DeviceGeneration > 0 &&
        ExpiresAtUtc > ReauthorizedAtUtc &&
        ReceiptFingerprint.Length == 64;
}

public sealed record NewProjectActorResolution(
    bool Allowed,
    string Code,
    NewProjectActorContext? Context)
{
    public static NewProjectActorResolution Deny(string code) => new(false, code, null);

    public static NewProjectActorResolution Allow(NewProjectActorContext context) => new(true, "OK", context);
}

public sealed class UnavailableNewProjectActorContextProvider : INewProjectActorContextProvider
{
    public ValueTask<NewProjectActorResolution> ReauthorizeAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult(NewProjectActorResolution.Deny("FOLDER_ACTOR_UNAVAILABLE"));
}

public static class NewProjectActorContexts
{
    /// <summary>
    /// Accessed through Volatile so a provider swapped by Configure or Clear is seen by other
    /// threads without locking.
    /// </summary>
    private static INewProjectActorContextProvider current = new UnavailableNewProjectActorContextProvider();

    public static INewProjectActorContextProvider Current => Volatile.Read(ref current);

    public static void Configure(INewProjectActorContextProvider provider) =>
        Volatile.Write(ref current, provider ?? throw new ArgumentNullException(nameof(provider)));

    public static void Clear() =>
        Volatile.Write(ref current, new UnavailableNewProjectActorContextProvider());
}
