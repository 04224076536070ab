using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Application.Release;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class ReleaseGateTests
{
    static readonly ReleaseInstallationIdentity Identity = new("r1", "b1", "brilevio.progressboard");

    /// <summary>
    /// The exact serialized bytes are signed with RSA-PSS over SHA-256 and carried as base64, so
    /// the check runs on these bytes and not on a re-serialization.
    /// </summary>
    static SignedReleaseDocument Sign(RSA key, object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signature = key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return new(Convert.ToBase64String(bytes), Convert.ToBase64String(signature));
    }

    static string WriteAuthority(SignedReleaseDocument lease, SignedReleaseDocument state)
    {
        // A unique folder per call. Both files must sit under release-authority.
        var root = Path.Combine(Path.GetTempPath(), "p010-release-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "release-authority"));
        File.WriteAllText(Path.Combine(root, "release-authority", "release-lease.json"), JsonSerializer.Serialize(lease));
        File.WriteAllText(Path.Combine(root, "release-authority", "activation-state.json"), JsonSerializer.Serialize(state));
        return root;
    }

    [Fact]
    public void UnsignedLeaseIsRefused_AndAfterExpiryANewProjectIsRefusedWhileExistingEditsGoOn()
    {
        using var key = RSA.Create(2048);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var issued = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var expiry = issued.AddDays(200);
        var claims = new ReleaseLeaseClaims("brilevio/release-lease/v1", "r1", "b1", "brilevio.progressboard", "p1", "act-1", 1,
            issued, expiry, expiry, expiry, expiry);
        var lease = Sign(key, claims);
        // The activation state is tied to the lease by the upper-case hex SHA-256 of the decoded
        // payload bytes. Re-encoding the payload would break the tie.
        var leaseHash = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(lease.PayloadBase64)));
        // The last trusted time is issued + 10 days. Checks before it count as a clock set back.
        var state = Sign(key, new ReleaseActivationState("brilevio/release-activation-state/v1", "r1", "b1", "brilevio.progressboard", "act-1", 1,
            leaseHash, issued.AddDays(10)));

        // A lease whose signature does not verify is refused, as is a missing authority folder.
        var unsigned = WriteAuthority(lease with { SignatureBase64 = Convert.ToBase64String(new byte[384]) }, state);
        // Checked at issued + 20 days, after the trusted time, so the refusal comes from the
        // signature alone.
        var refused = ReleaseRuntimeGate.ValidateInstallation(Identity, unsigned, issued.AddDays(20), pem);
        Assert.False(refused.Allowed);
        Assert.Equal("RELEASE_SIGNATURE_INVALID", refused.Code);
        // A folder that was never created.
        Assert.Equal("RELEASE_STATE_MISSING", ReleaseRuntimeGate.ValidateInstallation(Identity, Path.GetTempPath() + Guid.NewGuid(), issued, pem).Code);

        var signed = WriteAuthority(lease, state);
        var normal = ReleaseRuntimeGate.ValidateInstallation(Identity, signed, issued.AddDays(20), pem);
        Assert.Equal(("RELEASE_ALLOWED", "NORMAL"), (normal.Code, normal.OperatingMode));

        // One day past expiry the installation stays allowed; only the operating mode narrows.
        var expired = ReleaseRuntimeGate.ValidateInstallation(Identity, signed, expiry.AddDays(1), pem);
        Assert.True(expired.Allowed);
        Assert.Equal("POST_EXPIRY_EXISTING_ONLY", expired.OperatingMode);
        var newProject = ReleaseCapabilityPolicy.Evaluate(expired, new ReleaseOperationRequest(ReleaseCapability.NewProject, null, true));
        Assert.False(newProject.Allowed);
        Assert.Equal("NEW_PROJECT_EXPIRED", newProject.Code);
        Assert.False(ReleaseCapabilityPolicy.ToUiState(newProject).IsEnabled);
        var edit = ReleaseCapabilityPolicy.Evaluate(expired, new ReleaseOperationRequest(ReleaseCapability.ExistingProjectSave, "p-1", false));
        // Saving an existing project may still write the database but may not call the provider.
        Assert.True(edit.Allowed && edit.DatabaseWriteAllowed && !edit.ProviderCallAllowed);

        // A clock set back before the last trusted time is blocked.
        Assert.Equal("RELEASE_CLOCK_ROLLBACK", ReleaseRuntimeGate.ValidateInstallation(Identity, signed, issued.AddDays(5), pem).Code);
    }
}
