using System.Security.Cryptography;
using System.Text;
using BriveNix.Core;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>
/// Issues, for a login that the common login handed to project management, the one-time actor
/// receipt (008 ProjectManagementActorHandoff) that project management checks before it creates a
/// project: bound to the login's central session, this process's binary and the Windows user, for
/// NewProject use. landeria.db is asked again each time; when it no longer allows the session for
/// project management the receipt says so (Allowed false, its reason). Null without a usable
/// central session. The three functions default to the clock, this process's binary hash and the
/// hash of the Windows user's SID.
/// </summary>
public sealed class ProjectManagementActorHandoffIssuer(Func<DateTimeOffset>? clock, Func<string>? currentBinaryHash,
    Func<string>? currentSidFingerprint)
{
    public const string AuthorityVersion = "landeria/v3";

    /// <summary>How long a receipt may be used: as long as the launcher's hand-off.</summary>
    public static readonly TimeSpan Lifetime = AuthenticatedAppLauncher.HandoffLifetime;

    public ValueTask<ProjectManagementActorHandoff?> IssueAsync(ResolvedLogin login, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var now = clock?.Invoke() ?? DateTimeOffset.UtcNow;
        var central = login.CentralSession;
        if (central is null || !central.IsUsable(now)) return ValueTask.FromResult<ProjectManagementActorHandoff?>(null);
        const string app = ProjectManagementActorReceipt.ProjectManagementAppKey;
        var check = login.Authority.Reauthorize(new ReauthorizeRequest(login.Session.Handle, login.Session.UserId, login.Session.Generation, app));
        var binary = currentBinaryHash?.Invoke() ?? AuthenticatedAppLauncher.BinaryHash(Environment.ProcessPath!);
        var sid = currentSidFingerprint?.Invoke()
            ?? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(HandoffLoginResolver.CurrentUserSid())));
        var request = new ProjectManagementActorHandoffRequest(Guid.NewGuid(), Guid.NewGuid(), central.SessionHandle, central.TenantId,
            central.UserId, central.DeviceId, central.SessionGeneration, central.DeviceGeneration, app, binary, sid, now);
        var expires = now + Lifetime < central.ExpiresAtUtc ? now + Lifetime : central.ExpiresAtUtc;
        var fingerprint = ProjectManagementActorReceipt.Fingerprint(central.TenantId, central.UserId, central.DeviceId,
            central.SessionGeneration, central.DeviceGeneration, app, ProjectManagementActorReceipt.NewProjectUse, now, expires,
            AuthorityVersion, request.RequestId, request.Nonce, binary, sid);
        var receipt = new ProjectManagementActorReceipt(central.TenantId, central.UserId, central.DeviceId, central.SessionGeneration,
            central.DeviceGeneration, app, ProjectManagementActorReceipt.NewProjectUse, check.Allowed, check.Allowed ? "OK" : check.Reason,
            now, expires, AuthorityVersion, request.RequestId, request.Nonce, binary, sid, fingerprint);
        return ValueTask.FromResult<ProjectManagementActorHandoff?>(new ProjectManagementActorHandoff(request, receipt));
    }
}
