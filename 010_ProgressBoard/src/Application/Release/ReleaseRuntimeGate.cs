/*
 * Decides whether the installed release may run, based on two signed JSON documents: a lease and
 * an activation state. ValidateCurrentInstallation reads the expected identity from assembly
 * metadata. ValidateInstallation loads both signed envelopes from a release-authority folder.
 * Validate then verifies each signature, parses the payloads strictly and checks them against each
 * other, the expected identity, the lease hash and a time window. Failed checks come back as a
 * denied decision carrying a reason code rather than as an exception. Once the earliest expiry has
 * passed, the result is still allowed but is flagged with a post-expiry mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard.Application.Release;

public static class ReleaseRuntimeGate
{
    public const string RequiredMetadataName = "BrilevioReleaseGateRequired";
    public const string ReleaseIdMetadataName = "BrilevioReleaseId";
    public const string AppIdMetadataName = "BrilevioAppId";
    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAzasEZbUHOKacNBnrjjsR
        f2IerM3WezWVRXuTtkHiA/F/GLBZd0XLT8xitmDE8V5N75zC7x25TkZLVSm1IrRx
        OIcNa6YRyuFgnB0eYyeFA7iCg5cX0v71Lm66qimjhrR7XzyJKsFbPccltidQoJ/H
        SSZ/l0H483pNsHbcxwcMkGD2Xz1PRm/Og2sI2g1cAlV6lnjGJDnTliOdp8Ce9Sjk
        doTtvlBMHG48KUvENTHYP5Ffbw4J51rbILsEr95do1/nDhhtoOHO9fg4V2BX9UwH
        RST3tlr2mwOXSvkqDh+/Fee8yzjU5gIvLcztZm+I6vOsxM0XLAgtK5HIqFGUd/Mp
        UQHY6L6/yzyY3Uv9tvhgMezJUixYyJDWNA0ditSCAsKZzL27sIJ5z9VLZtGEurPI
        Y40rYz/mGesVdzscyqfHwCwtIF9imr2gLcANkfOXE7dRzk7XjgzcgUIG+kDPg+HJ
        iOTj0wsQO2HVOafbYaSMJJdFCySLcX/jaFHW4dP87zNlAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// Names must match the record properties case-sensitively, and any extra JSON member makes
    /// deserialization throw, so a document with unexpected fields is refused as invalid.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Checks run in a fixed order and the first failure's reason is returned. Signatures are
    /// verified before any payload is parsed, so only signed bytes ever reach the JSON reader.
    /// </summary>
    public static ReleaseGateDecision Validate(ReleaseGateInput input)
    {
        if (string.IsNullOrWhiteSpace(input.ExpectedReleaseId) ||
            string.IsNullOrWhiteSpace(input.ExpectedBuildId) ||
            string.IsNullOrWhiteSpace(input.ExpectedAppId))
        {
            return ReleaseGateDecision.Denied("RELEASE_IDENTITY_MISSING");
        }

        byte[] leaseBytes;
        byte[] stateBytes;
        // VerifyAndRead throws on bad base64, an unreadable PEM or a failed signature; the bare
        // catch reports all of these as RELEASE_SIGNATURE_INVALID.
        try
        {
            leaseBytes = VerifyAndRead(input.Lease, input.PublicKeyPem);
            stateBytes = VerifyAndRead(input.ActivationState, input.PublicKeyPem);
        }
        catch
        {
            return ReleaseGateDecision.Denied("RELEASE_SIGNATURE_INVALID");
        }

        ReleaseLeaseClaims? claims;
        ReleaseActivationState? state;
        try
        {
            claims = JsonSerializer.Deserialize<ReleaseLeaseClaims>(leaseBytes, JsonOptions);
            state = JsonSerializer.Deserialize<ReleaseActivationState>(stateBytes, JsonOptions);
        }
        catch (JsonException)
        {
            return ReleaseGateDecision.Denied("RELEASE_DOCUMENT_INVALID");
        }

        // Deserialize yields null for a JSON literal null payload, so null is treated like a wrong
        // schema string.
        if (claims is null || state is null ||
            claims.Schema != "brilevio/release-lease/v1" ||
            state.Schema != "brilevio/release-activation-state/v1")
        {
            return ReleaseGateDecision.Denied("RELEASE_DOCUMENT_INVALID");
        }

        // The lease must match the expected identity, and the state must repeat the lease's
        // identity and activation id field by field, which binds the pair to each other.
        if (claims.ReleaseId != input.ExpectedReleaseId ||
            claims.BuildId != input.ExpectedBuildId ||
            claims.AppId != input.ExpectedAppId ||
            state.ReleaseId != claims.ReleaseId ||
            state.BuildId != claims.BuildId ||
            state.AppId != claims.AppId ||
            state.ActivationId != claims.ActivationId)
        {
            return ReleaseGateDecision.Denied("RELEASE_IDENTITY_MISMATCH");
        }

        // Generation must be at least 1 and identical in both documents, so a state from a
        // different generation is refused.
        if (claims.RevocationGeneration < 1 ||
            state.RevocationGeneration != claims.RevocationGeneration)
        {
            return ReleaseGateDecision.Denied("RELEASE_GENERATION_REPLAY");
        }

        // The hash covers the exact verified payload bytes. FromHexString in FixedHexEquals
        // accepts either letter case, so lowercase hex in the state still matches this uppercase
        // string.
        var leaseHash = Convert.ToHexString(SHA256.HashData(leaseBytes));
        if (!FixedHexEquals(leaseHash, state.LeaseSha256))
        {
            return ReleaseGateDecision.Denied("RELEASE_STATE_LEASE_MISMATCH");
        }

        // The earliest of the four expiries governs; for example, if these fall at days 400, 90,
        // 200 and 30 after issue, hardExpiry is day 30.
        var hardExpiry = new[]
        {
            claims.ReleaseExpiresAtUtc,
            claims.EntitlementExpiresAtUtc,
            claims.DeviceExpiresAtUtc,
            claims.OfflineExpiresAtUtc
        }.Min();
        // Rejects leases issued at or after expiry, a last trusted time outside the range from
        // issue to hardExpiry, and windows longer than 366 days; a lease issued at day 0 with
        // hardExpiry at day 367 is denied.
        if (claims.IssuedAtUtc >= hardExpiry ||
            state.LastTrustedTimeUtc < claims.IssuedAtUtc ||
            state.LastTrustedTimeUtc > hardExpiry ||
            hardExpiry - claims.IssuedAtUtc > TimeSpan.FromDays(366))
        {
            return ReleaseGateDecision.Denied("RELEASE_TIME_POLICY_INVALID");
        }

        // A current time earlier than the last recorded trusted time means the clock went
        // backwards, so it is denied.
        if (input.CurrentUtc < state.LastTrustedTimeUtc)
        {
            return ReleaseGateDecision.Denied("RELEASE_CLOCK_ROLLBACK");
        }

        // Allowed stays true after expiry; the restriction is carried only in the reason code and
        // the degraded mode.
        if (input.CurrentUtc >= hardExpiry)
        {
            return new ReleaseGateDecision(
                true,
                "POST_EXPIRY_EXISTING_ONLY",
                hardExpiry,
                "POST_EXPIRY_EXISTING_ONLY");
        }

        // EffectiveUntilUtc reports hardExpiry so callers know when this decision lapses.
        return new ReleaseGateDecision(
            true,
            "RELEASE_ALLOWED",
            hardExpiry,
            "NORMAL");
    }

    /// <summary>
    /// The gate is enforced only when the required metadata value is exactly "true" under ordinal
    /// comparison; if it is absent or has any other value, the result is allowed with
    /// RELEASE_GATE_NOT_REQUIRED. Attributes with null values are dropped before lookup.
    /// </summary>
    public static ReleaseGateDecision ValidateCurrentInstallation(
        Assembly assembly,
        string baseDirectory,
        DateTimeOffset currentUtc)
    {
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(x => x.Value is not null)
            .ToDictionary(x => x.Key, x => x.Value!, StringComparer.Ordinal);

        if (!metadata.TryGetValue(RequiredMetadataName, out var required) || required != "true")
            return new ReleaseGateDecision(true, "RELEASE_GATE_NOT_REQUIRED", null, "NORMAL");

        if (!metadata.TryGetValue(ReleaseIdMetadataName, out var releaseId) ||
            !metadata.TryGetValue("BrilevioBuildId", out var buildId) ||
            !metadata.TryGetValue(AppIdMetadataName, out var appId))
        {
            return ReleaseGateDecision.Denied("RELEASE_IDENTITY_MISSING");
        }

        // Uses the embedded PublicKeyPem constant.
        return ValidateInstallation(new ReleaseInstallationIdentity(releaseId, buildId, appId), baseDirectory, currentUtc, PublicKeyPem);
    }

    public static ReleaseGateDecision ValidateInstallation(
        ReleaseInstallationIdentity identity,
        string baseDirectory,
        DateTimeOffset currentUtc,
        string publicKeyPem)
    {
        // Both files must exist under baseDirectory/release-authority before anything is read.
        var authorityPath = Path.Combine(baseDirectory, "release-authority");
        var leasePath = Path.Combine(authorityPath, "release-lease.json");
        var statePath = Path.Combine(authorityPath, "activation-state.json");
        if (!System.IO.File.Exists(leasePath) || !System.IO.File.Exists(statePath))
            return ReleaseGateDecision.Denied("RELEASE_STATE_MISSING");

        try
        {
            // Each file holds only a base64 envelope; its signed payload is decoded in Validate.
            // The outer catch turns read errors, parse errors and anything Validate throws into
            // RELEASE_DOCUMENT_INVALID.
            var lease = JsonSerializer.Deserialize<SignedReleaseDocument>(System.IO.File.ReadAllBytes(leasePath), JsonOptions);
            var state = JsonSerializer.Deserialize<SignedReleaseDocument>(System.IO.File.ReadAllBytes(statePath), JsonOptions);
            if (lease is null || state is null) return ReleaseGateDecision.Denied("RELEASE_DOCUMENT_INVALID");
            return Validate(new ReleaseGateInput(
                identity.ReleaseId,
                identity.BuildId,
                identity.AppId,
                publicKeyPem,
                lease,
                state,
                currentUtc));
        }
        catch { return ReleaseGateDecision.Denied("RELEASE_DOCUMENT_INVALID"); }
    }

    /// <summary>
    /// Verifies an RSA-PSS SHA-256 signature over the raw payload bytes and returns those same
    /// bytes, so what is parsed and hashed is exactly what was signed. A new RSA instance is
    /// created and disposed on each call.
    /// </summary>
    private static byte[] VerifyAndRead(SignedReleaseDocument document, string publicKeyPem)
    {
        var payload = Convert.FromBase64String(document.PayloadBase64);
        var signature = Convert.FromBase64String(document.SignatureBase64);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        var valid = rsa.VerifyData(
            payload,
            signature,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);
        if (!valid)
        {
            throw new CryptographicException("Signature invalid.");
        }
        return payload;
    }

    /// <summary>
    /// Compares decoded bytes in fixed time; values of different lengths compare unequal, and
    /// non-hex or odd-length input returns false.
    /// </summary>
    private static bool FixedHexEquals(string expected, string actual)
    {
        try
        {
            return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected), Convert.FromHexString(actual));
        }
        catch (FormatException) { return false; }
    }
}
