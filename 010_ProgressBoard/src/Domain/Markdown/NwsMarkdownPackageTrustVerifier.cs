/*
 * Decides whether a published markdown package candidate may be accepted, and returns either a
 * Verified result or a Failed result with a code and a short evidence tag. Verify runs its checks
 * in a fixed order: trust-snapshot freshness, tenant and target assignment, version, replay,
 * expiry, revocation, manifest shape, the hash chain, approval evidence, dependencies,
 * capabilities and key resolution. The first check that fails decides the result. The ECDSA
 * signature over the envelope hash is checked last, with the one key that was resolved. The static
 * helpers keep no shared state, and VerifyP1363 can be called on its own.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace ProgressBoard.Domain.Markdown;

public sealed class NwsMarkdownPackageTrustVerifier : IPackageTrustVerifier
{
    private static readonly BigInteger Order = BigInteger.Parse("0FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551", NumberStyles.AllowHexSpecifier);
    /// <summary>
    /// Half of Order, rounded down. VerifyP1363 uses it as the upper limit for s, so that of the
    /// two values s and Order minus s, which verify the same way, only the lower one is accepted.
    /// </summary>
    private static readonly BigInteger HalfOrder = Order >> 1;
    public const string AlgorithmId = "BRILEVIO-ECDSA-P256-SHA256-P1363/v1";
    public const string RootKeyId = "NWS-MARKDOWN-ROOT-P256-2026-01";
    internal const string RequiredCurveOid = "1.2.840.10045.3.1.7";

    public PackageTrustVerificationResult Verify(PackageCandidate c, VerifiedApprovalReceiptEvidence approvalEvidence, VerifiedTrustSnapshots trust, PackageAcceptancePolicy policy)
    {
        // Snapshot checks come first, so a stale or malformed trust snapshot is reported before
        // any fault in the candidate itself.
        if (!ValidSnapshots(trust, policy, out var special)) return special;
        if (approvalEvidence is null || string.IsNullOrWhiteSpace(policy.ExpectedTenantId) || !string.Equals(approvalEvidence.TenantId, policy.ExpectedTenantId, System.StringComparison.Ordinal)) return Fail(PackageFailureCode.ReceiptInvalid, "approval-tenant");
        // The request and the envelope must both name the exact expected target, and the candidate
        // ring must equal the required ring.
        if (!policy.TenantEnabled || c.ApprovalRequest.Target != policy.ExpectedTarget || c.PublishedEnvelope.Target != policy.ExpectedTarget || string.IsNullOrWhiteSpace(policy.ExpectedTarget.TargetId) || policy.CandidateRingId != policy.RequiredRingId) return Fail(PackageFailureCode.RingOrTenantDenied, "target-assignment");
        var expectedKind = policy.ExpectedTarget.TargetKind.ToString();
        if (!string.Equals(approvalEvidence.TargetKind, expectedKind, System.StringComparison.Ordinal) || !string.Equals(approvalEvidence.TargetId, policy.ExpectedTarget.TargetId, System.StringComparison.Ordinal)) return Fail(PackageFailureCode.ReceiptInvalid, "approval-target");
        // The floor is the higher of the two minimums. For example, with a ring minimum of 3 and a
        // tenant minimum of 5, package version 4 fails as a downgrade.
        if (c.ContentManifest.PackageVersion < System.Math.Max(policy.RingMinimumVersion, policy.TenantMinimumVersion)) return Fail(PackageFailureCode.DowngradeRejected, "minimum-version");
        // The sequence must be strictly greater than the last one published, so resending an equal
        // sequence counts as a replay.
        if (c.PublishedEnvelope.PublishedSequence <= policy.LastPublishedSequence) return Fail(PackageFailureCode.ReplayDetected, "published-sequence");
        // The comparisons are strict less-than, so anything expiring exactly at SnapshotNowUtc is
        // still accepted.
        if (c.PublishedEnvelope.ExpiresAtUtc < policy.SnapshotNowUtc || c.ApprovalRequest.ExpiresAtUtc < policy.SnapshotNowUtc || c.PublishedEnvelope.ApprovalReceipt.ReceiptExpiresAtUtc < policy.SnapshotNowUtc) return Fail(PackageFailureCode.PackageExpired, "expiry");
        // A version string that does not parse fails compatibility in the same way as an
        // out-of-range one. The app range is inclusive at both ends.
        if (!System.Version.TryParse(policy.ApplicationVersion, out var app)
            || !System.Version.TryParse(c.ContentManifest.MinimumAppVersion, out var min)
            || !System.Version.TryParse(c.ContentManifest.MaximumAppVersion, out var max)
            || app < min || app > max
            || policy.AppliedMigrationVersion < c.ContentManifest.RequiredMigrationVersion)
            return Fail(PackageFailureCode.CompatibilityFailed, "app-migration");
        // Revocation lists are matched ordinally and case-sensitively.
        if (trust.RevokedPackageIds.Contains(c.ContentManifest.PackageId, System.StringComparer.Ordinal)) return Fail(PackageFailureCode.PackageRevoked, "package-revoked");
        if (trust.RevokedKeyIds.Contains(c.SigningKeyId, System.StringComparer.Ordinal)) return Fail(PackageFailureCode.KeyRevoked, "key-revoked");
        if (!ValidateManifest(c.ContentManifest)) return Fail(PackageFailureCode.SchemaInvalid, "manifest");

        // Each part's hash is recomputed here rather than taken from the candidate.
        var manifestHash = NwsMarkdownPackageCanonicalizer.HashContentManifest(c.ContentManifest);
        var requestHash = NwsMarkdownPackageCanonicalizer.HashApprovalRequest(c.ApprovalRequest);
        var receiptHash = NwsMarkdownPackageCanonicalizer.HashApprovalReceipt(c.PublishedEnvelope.ApprovalReceipt);
        var envelopeHash = NwsMarkdownPackageCanonicalizer.HashPublishedEnvelope(c.PublishedEnvelope);
        // The hashes form a chain. The request and the envelope must both reference the manifest
        // hash, the receipt and the envelope must reference the request hash, and the envelope
        // must reference the receipt hash. Every hash the candidate claims must also equal the
        // recomputed value.
        if (c.ContentManifestHash != manifestHash || c.ApprovalRequestHash != requestHash || c.PublishedEnvelopeHash != envelopeHash || c.ApprovalRequest.ContentManifestHash != manifestHash || c.PublishedEnvelope.ContentManifestHash != manifestHash || c.PublishedEnvelope.ApprovalRequestHash != requestHash || c.PublishedEnvelope.ApprovalReceipt.ApprovalRequestHash != requestHash || c.PublishedEnvelope.ApprovalReceiptHash != receiptHash)
            return Fail(PackageFailureCode.HashMismatch, "hash-chain");
        var kind = policy.ExpectedTarget.TargetKind.ToString();
        // The scope hash is built from the policy's tenant and target, not from the evidence, so
        // the evidence must have been issued for this exact scope.
        var scopeHash = MarkdownApprovalEvidenceCanonicalizer.HashScopeTarget(policy.ExpectedTenantId, kind, policy.ExpectedTarget.TargetId);
        // The approval evidence must mirror the receipt's approver, approval time and expiry
        // exactly. The requester may not also be the approver. The approval must fall between the
        // request time and the publish time, and the request must name the same package, version
        // and sequence as the manifest and the envelope.
        if (string.IsNullOrWhiteSpace(approvalEvidence.ApprovalEventId) || approvalEvidence.ApprovalEventVersion == 0
            || approvalEvidence.TargetKind != kind || approvalEvidence.TargetId != policy.ExpectedTarget.TargetId
            || string.IsNullOrEmpty(scopeHash) || !MarkdownApprovalEvidenceCanonicalizer.HashEquals(approvalEvidence.ApprovalScopeTargetHash, scopeHash)
            || !MarkdownApprovalEvidenceCanonicalizer.HashEquals(approvalEvidence.ApprovalRequestHash, requestHash)
            || !MarkdownApprovalEvidenceCanonicalizer.HashEquals(approvalEvidence.ApprovalReceiptHash, receiptHash)
            || approvalEvidence.ApproverUserId != c.PublishedEnvelope.ApprovalReceipt.ApproverUserId
            || approvalEvidence.ApprovedAtUtc != c.PublishedEnvelope.ApprovalReceipt.ApprovedAtUtc
            || approvalEvidence.ReceiptExpiresAtUtc != c.PublishedEnvelope.ApprovalReceipt.ReceiptExpiresAtUtc
            || approvalEvidence.ReceiptExpiresAtUtc < policy.SnapshotNowUtc
            || !NwsMarkdownCanonicalizer.IsUpperSha256(approvalEvidence.AuthenticationEvidenceHash)
            || !NwsMarkdownCanonicalizer.IsUpperSha256(approvalEvidence.CapabilitySnapshotHash)
            || !NwsMarkdownCanonicalizer.IsUpperSha256(approvalEvidence.CommittedEventRowHash)
            || c.ApprovalRequest.PackageId != c.ContentManifest.PackageId || c.ApprovalRequest.PackageVersion != c.ContentManifest.PackageVersion || c.ApprovalRequest.ProposedPublishedSequence != c.PublishedEnvelope.PublishedSequence
            || c.ApprovalRequest.RequesterUserId == c.PublishedEnvelope.ApprovalReceipt.ApproverUserId || c.PublishedEnvelope.ApprovalReceipt.Decision != "Approved"
            || c.PublishedEnvelope.ApprovalReceipt.ApprovedAtUtc < c.ApprovalRequest.RequestedAtUtc || c.PublishedEnvelope.ApprovalReceipt.ApprovedAtUtc > c.PublishedEnvelope.PublishedAtUtc || string.IsNullOrWhiteSpace(c.PublishedEnvelope.PublisherUserId))
            return Fail(PackageFailureCode.ReceiptInvalid, "approval-receipt");
        // Runs after the hash chain check, so the candidate manifest hash used by
        // ValidateDependencies has already been confirmed.
        if (!ValidateDependencies(c.ContentManifest, policy.InstalledPackages)) return Fail(PackageFailureCode.DependencyInvalid, "dependency");
        // Usable capabilities are the intersection of the ring and tenant sets. For example, ring
        // {a,b} with tenant {b,c} leaves {b}, so a manifest that requires a fails.
        var capabilities = policy.RingCapabilities.Intersect(policy.TenantCapabilities, System.StringComparer.Ordinal).ToHashSet(System.StringComparer.Ordinal);
        if (!policy.RequiredCapabilities.All(capabilities.Contains) || !c.ContentManifest.RequiredCapabilities.All(capabilities.Contains)) return Fail(PackageFailureCode.CompatibilityFailed, "capability-intersection");
        // The keyset version and the key ID must agree between the trust snapshot, the candidate
        // and the envelope before any key is looked up.
        if (trust.KeysetVersion != c.PublishedEnvelope.KeysetVersion || c.SigningKeyId != c.PublishedEnvelope.SigningKeyId || c.PublishedEnvelope.SigningKeyVersion == 0) return Fail(PackageFailureCode.KeyRevoked, "key-resolution");
        var matches = trust.SigningKeys.Where(x => x.KeyId == c.SigningKeyId && x.KeyVersion == c.PublishedEnvelope.SigningKeyVersion).ToArray();
        // Exactly one key must match the ID and version; zero matches or several matches both
        // fail.
        if (matches.Length != 1) return Fail(PackageFailureCode.KeyRevoked, "key-resolution");
        var key = matches[0];
        // The key must carry the expected algorithm and be inside its validity window at
        // SnapshotNowUtc. A revocation time at or before now counts as revoked. The SHA-256 hex of
        // the decoded SPKI bytes must equal the recorded SpkiHash.
        if (key.AlgorithmId != AlgorithmId || key.ValidFromUtc > policy.SnapshotNowUtc || key.ValidUntilUtc < policy.SnapshotNowUtc || key.RevokedAtUtc is { } revokedAt && revokedAt <= policy.SnapshotNowUtc || key.SpkiHash != SpkiHash(key.PublicKeySpkiBase64Url)) return Fail(PackageFailureCode.KeyRevoked, "key-evidence");
        // The signature is checked over the envelope hash the candidate claims, which the hash
        // chain check already tied to the recomputed value.
        if (!VerifyP1363(c.PublishedEnvelope.SignatureAlgorithmId, c.PublishedEnvelopeHash, c.SignatureBase64Url, key.PublicKeySpkiBase64Url)) return Fail(PackageFailureCode.SignatureInvalid, "signature");
        return PackageTrustVerificationResult.Verified();
    }

    /// <summary>
    /// Returns false rather than throwing for any malformed algorithm, digest, signature or key,
    /// because the expected exception types are caught below.
    /// </summary>
    public static bool VerifyP1363(string algorithmId, string digestUpperHex, string signatureBase64Url, string publicKeySpkiBase64Url)
    {
        // 86 unpadded base64url characters hold exactly 64 bytes (516 bits, of which the last 4
        // must be zero), the size of a fixed-field signature.
        if (algorithmId != AlgorithmId || !NwsMarkdownCanonicalizer.IsUpperSha256(digestUpperHex) || signatureBase64Url.Length != 86 || !IsStrictBase64Url(signatureBase64Url))
            return false;
        try
        {
            var signature = DecodeBase64Url(signatureBase64Url);
            if (signature.Length != 64) return false;
            // The signature is split into two 32-byte big-endian unsigned halves, r and s.
            var r = new BigInteger(signature.AsSpan(0, 32), isUnsigned: true, isBigEndian: true);
            var s = new BigInteger(signature.AsSpan(32, 32), isUnsigned: true, isBigEndian: true);
            // r must lie in 1 to Order minus 1, and s in 1 to HalfOrder. Any other value is
            // rejected before the key is even imported.
            if (r <= 0 || r >= Order || s <= 0 || s > HalfOrder) return false;
            if (!IsStrictBase64Url(publicKeySpkiBase64Url)) return false;
            var spki = DecodeBase64Url(publicKeySpkiBase64Url);
            using var key = ECDsa.Create();
            // The number of bytes read is reported so that trailing data after the SPKI structure
            // can be detected.
            key.ImportSubjectPublicKeyInfo(spki, out var used);
            // The import must consume every byte, and the key must be on the required curve,
            // before the hash is verified in fixed-field form.
            return used == spki.Length && HasRequiredCurve(key)
                && key.VerifyHash(System.Convert.FromHexString(digestUpperHex), signature, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
        catch (System.FormatException) { return false; }
        catch (System.PlatformNotSupportedException) { return false; }
        catch (System.ArgumentException) { return false; }
    }

    internal static bool IsRequiredCurveOid(string oid)
    {
        return string.Equals(oid, RequiredCurveOid, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Exports only the public parameters and compares the curve OID ordinally with
    /// RequiredCurveOid.
    /// </summary>
    internal static bool HasRequiredCurve(ECDsa key)
    {
        var parameters = key.ExportParameters(false);
        return IsRequiredCurveOid(parameters.Curve.Oid.Value);
    }
    /// <summary>
    /// Returns true only when both snapshots pass and the policy is online. An offline policy that
    /// passes the freshness checks still fails with LkgUnavailable.
    /// </summary>
    private static bool ValidSnapshots(VerifiedTrustSnapshots trust, PackageAcceptancePolicy policy, out PackageTrustVerificationResult failure)
    {
        failure = null!;
        // Within the keyset, each key ID and version pair must be unique, with a nonzero version,
        // the expected algorithm, and a start before its end. The keyset must have been issued no
        // later than now, not have expired, and be at most 7 days old.
        if (trust.TrustRootVersion != 1 || !NwsMarkdownCanonicalizer.IsUpperSha256(trust.KeysetContentHash) || trust.SigningKeys.Select(x => (x.KeyId, x.KeyVersion)).Distinct().Count() != trust.SigningKeys.Length || trust.SigningKeys.Any(x => x.KeyVersion == 0 || x.AlgorithmId != AlgorithmId || x.ValidFromUtc >= x.ValidUntilUtc) || !HasValidRotationOverlap(trust.SigningKeys) || trust.KeysetIssuedAtUtc > policy.SnapshotNowUtc || trust.KeysetExpiresAtUtc < policy.SnapshotNowUtc || policy.SnapshotNowUtc - trust.KeysetIssuedAtUtc > System.TimeSpan.FromDays(7))
        { failure = Fail(PackageFailureCode.TrustSnapshotUnavailable, "keyset-snapshot"); return false; }
        var age = policy.SnapshotNowUtc - trust.RevocationIssuedAtUtc;
        // The allowed revocation age is 72 hours offline and 24 hours online. For example, an age
        // of 30 hours fails online but passes this check offline.
        if (!NwsMarkdownCanonicalizer.IsUpperSha256(trust.RevocationContentHash) || trust.RevocationIssuedAtUtc > policy.SnapshotNowUtc || trust.RevocationExpiresAtUtc < policy.SnapshotNowUtc || age > System.TimeSpan.FromHours(policy.IsOffline ? 72 : 24))
        { failure = Fail(policy.IsOffline ? PackageFailureCode.LkgExpired : PackageFailureCode.TrustSnapshotUnavailable, "revocation-snapshot"); return false; }
        if (policy.IsOffline) { failure = Fail(PackageFailureCode.LkgUnavailable, "offline-new-activation"); return false; }
        return true;
    }
    /// <summary>
    /// The dependency IDs and required capabilities must be unique and already sorted ordinally; an
    /// unsorted list fails rather than being reordered. No dependency may name the package itself.
    /// </summary>
    private static bool ValidateManifest(PackageContentManifest m)
    { return m.SchemaVersion == 1 && !string.IsNullOrWhiteSpace(m.PackageId) && m.PackageVersion > 0 && m.Dependencies.Select(x => x.PackageId).Distinct(System.StringComparer.Ordinal).Count() == m.Dependencies.Count && m.Dependencies.SequenceEqual(m.Dependencies.OrderBy(x => x.PackageId, System.StringComparer.Ordinal)) && m.Dependencies.All(x => x.PackageId != m.PackageId && x.RequiredMinVersion <= x.RequiredMaxVersion && NwsMarkdownCanonicalizer.IsUpperSha256(x.ContentManifestHash)) && m.RequiredCapabilities.Distinct(System.StringComparer.Ordinal).Count() == m.RequiredCapabilities.Count && m.RequiredCapabilities.SequenceEqual(m.RequiredCapabilities.Order(System.StringComparer.Ordinal)) && m.MediaPayloads.All(x => x.ByteLength >= 0 && NwsMarkdownCanonicalizer.IsUpperSha256(x.ContentHash) && !string.IsNullOrWhiteSpace(x.MediaType) && !string.IsNullOrWhiteSpace(x.Path)); }
    private static bool ValidateDependencies(PackageContentManifest manifest, IReadOnlyList<InstalledPackageEvidence> installed)
    {
        // Duplicate installed IDs are rejected here, before ToDictionary, which would throw on a
        // duplicate key.
        if (installed.Select(x => x.PackageId).Distinct(System.StringComparer.Ordinal).Count() != installed.Count) return false;
        var dict = installed.ToDictionary(x => x.PackageId, System.StringComparer.Ordinal);
        // Every declared dependency must be installed, within its inclusive version range, and
        // carry the exact manifest hash it names.
        foreach (var d in manifest.Dependencies) if (!dict.TryGetValue(d.PackageId, out var i) || i.Version < d.RequiredMinVersion || i.Version > d.RequiredMaxVersion || i.ContentManifestHash != d.ContentManifestHash) return false;
        var candidateHash = NwsMarkdownPackageCanonicalizer.HashContentManifest(manifest);
        // Dependencies of installed packages are checked too. Any that point at the candidate must
        // accept the candidate's version and its manifest hash, and all the others must still be
        // met by what is installed.
        foreach (var w in installed) foreach (var d in w.Dependencies)
        {
            if (d.PackageId == manifest.PackageId)
            {
                if (manifest.PackageVersion < d.RequiredMinVersion || manifest.PackageVersion > d.RequiredMaxVersion || candidateHash != d.ContentManifestHash) return false;
            }
            else if (!dict.TryGetValue(d.PackageId, out var i) || i.Version < d.RequiredMinVersion || i.Version > d.RequiredMaxVersion || i.ContentManifestHash != d.ContentManifestHash) return false;
        }
        var graph = installed.ToDictionary(x => x.PackageId, x => x.Dependencies.Select(d => d.PackageId).ToArray(), System.StringComparer.Ordinal);
        // The candidate's own edges replace any installed entry with the same ID, so the graph
        // reflects the state after installation.
        graph[manifest.PackageId] = manifest.Dependencies.Select(x => x.PackageId).ToArray();
        var active = new HashSet<string>(System.StringComparer.Ordinal); var done = new HashSet<string>(System.StringComparer.Ordinal);
        // A depth-first search. The active set holds the IDs on the current path, and done holds
        // IDs already fully explored. Meeting an ID that is already active means a cycle.
        bool Cycle(string id)
        {
            if (!active.Add(id)) return true;
            // A node that is already done was added to active only by the line above, so it is
            // removed again before returning.
            if (done.Contains(id)) { active.Remove(id); return false; }
            if (graph.TryGetValue(id, out var children) && children.Any(Cycle)) return true;
            active.Remove(id); done.Add(id); return false;
        }
        // Only cycles reachable from the candidate are detected.
        return !Cycle(manifest.PackageId);
    }
    /// <summary>
    /// With keys sorted by start, each key must still be valid at least 7 days after the next one
    /// starts. For example, a key valid from day 0 to day 40 followed by one starting on day 35
    /// overlaps by only 5 days and fails.
    /// </summary>
    private static bool HasValidRotationOverlap(IReadOnlyList<VerifiedTrustedSigningKey> keys)
    { var ordered = keys.OrderBy(x => x.ValidFromUtc).ToArray(); for (var i = 1; i < ordered.Length; i++) if (ordered[i - 1].ValidUntilUtc - ordered[i].ValidFromUtc < System.TimeSpan.FromDays(7)) return false; return true; }
    /// <summary>
    /// Returns the uppercase hex SHA-256 of the decoded bytes, or an empty string when the input is
    /// not strict base64url.
    /// </summary>
    private static string SpkiHash(string base64Url)
    {
        if (!IsStrictBase64Url(base64Url)) return string.Empty;
        try { return System.Convert.ToHexString(SHA256.HashData(DecodeBase64Url(base64Url))); }
        catch (System.FormatException) { return string.Empty; }
    }
    private static bool IsStrictBase64Url(string value)
    {
        // Only ASCII letters, digits, '-' and '_' are allowed. Padding characters and the standard
        // '+' and '/' fail.
        if (value.Length == 0 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))) return false;
        // The value is decoded and then re-encoded, and the result must match exactly. This
        // rejects inputs whose unused trailing bits are not zero.
        try { var canonical = System.Convert.ToBase64String(DecodeBase64Url(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); return string.Equals(value, canonical, System.StringComparison.Ordinal); }
        catch (System.FormatException) { return false; }
    }

    private static byte[] DecodeBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Pads the input to a multiple of 4. For example, a length of 86 gives 86 % 4 = 2, and (4
        // - 2) % 4 = 2, so two '=' are appended. A length of 0 mod 4 gets none.
        return System.Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }
    /// <summary>
    /// The evidence string is the short tag that identifies which check failed.
    /// </summary>
    private static PackageTrustVerificationResult Fail(PackageFailureCode code, string evidence) => PackageTrustVerificationResult.Failed(code, evidence);
}
