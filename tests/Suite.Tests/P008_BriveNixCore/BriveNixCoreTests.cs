using BriveNix.Core;

namespace Suite.Tests.P008_BriveNixCore;

public class BriveNixCoreTests
{
    private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    private static readonly Guid Tenant = Guid.NewGuid(), User = Guid.NewGuid(), Device = Guid.NewGuid();

    [Fact]
    public void OfflineLease_IsValidOnlyForItsOwnBinding_Generation_AndTime()
    {
        var authority = new ClientOfflineLeaseAuthority(Key);
        var now = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        var lease = authority.Issue(new ClientOfflineClaims(Tenant, User, Device, "brilevio.progressboard", "S-1-5-21-1",
            new[] { "PM", "PM" }, now, now.AddDays(7), now, 3));

        Assert.True(authority.Validate(lease, Tenant, User, Device, "brilevio.progressboard", "S-1-5-21-1", "PM", now.AddDays(1), 3));
        Assert.False(authority.Validate(lease, Tenant, User, Device, "brilevio.progressboard", "S-1-5-21-1", "PM", now.AddDays(1), 4));
        Assert.False(authority.Validate(lease, Tenant, User, Device, "brilevio.progressboard", "S-1-5-21-1", "PM", now.AddDays(8), 3));
        Assert.False(authority.Validate(lease with { Payload = lease.Payload + "A" }, Tenant, User, Device, "brilevio.progressboard", "S-1-5-21-1", "PM", now.AddDays(1), 3));
        Assert.False(new ClientOfflineLeaseAuthority(Key.Reverse().ToArray())
            .Validate(lease, Tenant, User, Device, "brilevio.progressboard", "S-1-5-21-1", "PM", now.AddDays(1), 3));
    }

    [Fact]
    public void Handoff_IsConsumedOnce_AndAReplayIsRefused()
    {
        var authority = new OneTimeHandoffAuthority(Key);
        var now = DateTimeOffset.UtcNow;
        var sha = new string('a', 64);
        var path = Path.Combine(Path.GetTempPath(), "pm.exe");
        var envelope = authority.Issue(new HandoffRequest(Guid.NewGuid(), 100, 200, "brilevio.progressboard", path, sha, "S-1", 1, now.AddMinutes(1)));

        Assert.False(authority.TryConsume(envelope, now, 100, 201, "brilevio.progressboard", path, sha, "S-1", out _));
        Assert.True(authority.TryConsume(envelope, now, 100, 200, "brilevio.progressboard", path, sha.ToUpperInvariant(), "S-1", out var request));
        Assert.Equal(200, request!.ChildPid);
        Assert.False(authority.TryConsume(envelope, now, 100, 200, "brilevio.progressboard", path, sha, "S-1", out _));
        Assert.False(authority.TryConsume(envelope, now.AddMinutes(2), 100, 200, "brilevio.progressboard", path, sha, "S-1", out _));
    }

    [Fact]
    public void ActorReceipt_IsUsableUntilItExpires_AndItsFingerprintCoversTheBinding()
    {
        var issued = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
        var expires = issued.AddMinutes(2);
        Guid request = Guid.NewGuid(), nonce = Guid.NewGuid();
        var sha = new string('b', 64);
        var fingerprint = ProjectManagementActorReceipt.Fingerprint(Tenant, User, Device, 1, 1, ProjectManagementActorReceipt.ProjectManagementAppKey,
            ProjectManagementActorReceipt.NewProjectUse, issued, expires, "v1", request, nonce, sha, "sid");
        var receipt = new ProjectManagementActorReceipt(Tenant, User, Device, 1, 1, ProjectManagementActorReceipt.ProjectManagementAppKey,
            ProjectManagementActorReceipt.NewProjectUse, true, "OK", issued, expires, "v1", request, nonce, sha, "sid", fingerprint);

        Assert.True(receipt.IsUsable(issued.AddMinutes(1)));
        Assert.False(receipt.IsUsable(expires));
        Assert.False((receipt with { DecisionCode = "DENIED" }).IsUsable(issued));
        Assert.Equal(fingerprint, ProjectManagementActorReceipt.Fingerprint(Tenant, User, Device, 1, 1, ProjectManagementActorReceipt.ProjectManagementAppKey,
            ProjectManagementActorReceipt.NewProjectUse, issued.ToOffset(TimeSpan.FromHours(9)), expires, "v1", request, nonce, sha, "sid"));
        Assert.NotEqual(fingerprint, ProjectManagementActorReceipt.Fingerprint(Tenant, User, Device, 1, 1, ProjectManagementActorReceipt.ProjectManagementAppKey,
            ProjectManagementActorReceipt.NewProjectUse, issued, expires, "v1", request, nonce, sha, "other-sid"));
    }
}
