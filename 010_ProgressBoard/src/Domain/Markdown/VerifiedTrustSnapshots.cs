/*
 * Verifies a pinned trust root, a signed keyset snapshot and a signed revocation snapshot, and on
 * success wraps their parsed content in an immutable VerifiedTrustSnapshots. Verify passes its
 * inputs to the nested RootTrustVerifier. That verifier checks the pin, bounds input sizes and
 * array counts with streaming prechecks, and parses each snapshot strictly. It proves the bytes
 * are the one canonical form by writing them out again and comparing, then checks the declared
 * SHA-256 hash, the pinned version and root key id, the root signature and freshness against the
 * policy clock. Checks run in a fixed order, so the first one that fails picks the failure and
 * evidence codes.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// Read-only view of a keyset and a revocation list that passed every check in
/// RootTrustVerifier.Verify; instances come only from that method's success path, because the
/// constructor is private.
/// </summary>
public sealed class VerifiedTrustSnapshots
{
    /// <summary>
    /// Copies parsed values into public properties. The signing keys become
    /// VerifiedTrustedSigningKey records, and the revocation arrays are copied into new immutable
    /// arrays.
    /// </summary>
    private VerifiedTrustSnapshots(
        ParsedTrustedKeysetContent keyset,
        string keysetContentHash,
        ParsedRevocationContent revocations,
        string revocationContentHash)
    {
        TrustRootVersion = keyset.TrustRootVersion;
        RootKeyId = keyset.RootKeyId;
        // Set to the same fixed identifier that ValidatePin demands of the pin. That is the only
        // algorithm this verifier accepts.
        SignatureAlgorithmId = "BRILEVIO-ECDSA-P256-SHA256-P1363/v1";
        KeysetVersion = keyset.KeysetVersion;
        // Keeps the keyset's order, which TryParseKeyset forces to be ordinal by KeyId and then by
        // KeyVersion.
        SigningKeys = [.. keyset.SigningKeys.Select(static x => new VerifiedTrustedSigningKey(
            x.AlgorithmId,
            x.KeyId,
            x.KeyVersion,
            x.PublicKeySpkiBase64Url,
            x.RevokedAtUtc,
            x.SpkiHash,
            x.ValidFromUtc,
            x.ValidUntilUtc))];
        // The declared hash, not one computed here; HashMatches has already proven it equals the
        // SHA-256 of the canonical keyset bytes.
        KeysetContentHash = keysetContentHash;
        KeysetIssuedAtUtc = keyset.IssuedAtUtc;
        KeysetExpiresAtUtc = keyset.ExpiresAtUtc;
        RevocationVersion = revocations.Version;
        // Both revocation arrays arrive distinct and ordinally sorted, with visible-ASCII entries,
        // as TryReadStringArray requires.
        RevokedKeyIds = [.. revocations.RevokedKeyIds];
        RevokedPackageIds = [.. revocations.RevokedPackageIds];
        // Declared revocation hash, already proven to match the SHA-256 of the revocation bytes.
        RevocationContentHash = revocationContentHash;
        RevocationIssuedAtUtc = revocations.IssuedAtUtc;
        RevocationExpiresAtUtc = revocations.ExpiresAtUtc;
    }

    public uint TrustRootVersion { get; }

    public string RootKeyId { get; }

    public string SignatureAlgorithmId { get; }

    public ulong KeysetVersion { get; }

    public ImmutableArray<VerifiedTrustedSigningKey> SigningKeys { get; }

    /// <summary>
    /// Uppercase hex SHA-256 of the canonical keyset bytes, the value the root signature was
    /// checked against.
    /// </summary>
    public string KeysetContentHash { get; }

    public DateTimeOffset KeysetIssuedAtUtc { get; }

    public DateTimeOffset KeysetExpiresAtUtc { get; }

    public ulong RevocationVersion { get; }

    /// <summary>
    /// Revoked key ids, distinct and in ordinal order.
    /// </summary>
    public ImmutableArray<string> RevokedKeyIds { get; }

    /// <summary>
    /// Revoked package ids, distinct and in ordinal order.
    /// </summary>
    public ImmutableArray<string> RevokedPackageIds { get; }

    public string RevocationContentHash { get; }

    public DateTimeOffset RevocationIssuedAtUtc { get; }

    public DateTimeOffset RevocationExpiresAtUtc { get; }

    /// <summary>
    /// Public entry point. Every outcome, success or failure, comes back as a
    /// RootTrustVerificationResult from the nested verifier.
    /// </summary>
    public static RootTrustVerificationResult Verify(
        PinnedMarkdownTrustRoot pinnedRoot,
        RawTrustedKeysetSnapshot rawKeyset,
        RawRevocationSnapshot rawRevocations,
        PackageAcceptancePolicy policy)
    {
        return RootTrustVerifier.Verify(pinnedRoot, rawKeyset, rawRevocations, policy);
    }

    /// <summary>
    /// Holds the ordered verification steps and the strict parse, canonical-form and encoding
    /// helpers they use. It keeps no mutable state, so calls may run concurrently.
    /// </summary>
    private static class RootTrustVerifier
    {
        /// <summary>
        /// The second argument makes GetString throw DecoderFallbackException on malformed UTF-8.
        /// TryReadDocument uses this to reject such input before JSON parsing.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new(false, true);
        /// <summary>
        /// Writer settings for the canonical form: no indentation and relaxed escaping. Accepted
        /// strings are visible ASCII, so the output matches input written with minimal escaping,
        /// and any other form fails the byte comparison.
        /// </summary>
        private static readonly JsonWriterOptions WriterOptions = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false,
            SkipValidation = false
        };

        /// <summary>
        /// The one timestamp form accepted and written: exactly three fractional digits and a
        /// literal Z. For example, 2.5 seconds past midnight UTC is written as ...T00:00:02.500Z.
        /// </summary>
        private const string UtcFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        internal static RootTrustVerificationResult Verify(
            PinnedMarkdownTrustRoot pin,
            RawTrustedKeysetSnapshot rawKeyset,
            RawRevocationSnapshot rawRevocations,
            PackageAcceptancePolicy policy)
        {
            // A missing pin and an invalid pin give distinct evidence codes but the same failure
            // code.
            if (pin is null)
            {
                return Fail(PackageFailureCode.TrustSnapshotUnavailable, RootTrustEvidenceCode.PinUnavailable);
            }

            if (!ValidatePin(pin))
            {
                return Fail(PackageFailureCode.TrustSnapshotUnavailable, RootTrustEvidenceCode.PinInvalid);
            }

            if (rawKeyset is null || rawRevocations is null)
            {
                return Fail(PackageFailureCode.TrustSnapshotUnavailable, RootTrustEvidenceCode.KeysetSchemaInvalid);
            }

            // Byte limits are checked before any JSON reading, so oversized input costs only a
            // length comparison.
            if (rawKeyset.CanonicalContentJcsUtf8.Length > RootTrustInputLimitsV1.MaxKeysetCanonicalBytes)
            {
                return Fail(PackageFailureCode.LimitExceeded, RootTrustEvidenceCode.KeysetSchemaInvalid);
            }

            if (rawRevocations.CanonicalContentJcsUtf8.Length > RootTrustInputLimitsV1.MaxRevocationCanonicalBytes)
            {
                return Fail(PackageFailureCode.LimitExceeded, RootTrustEvidenceCode.RevocationSchemaInvalid);
            }

            // Streaming count precheck runs before the buffers are copied and a JsonDocument is
            // built, so an oversized signingKeys array is rejected with LimitExceeded rather than
            // parsed in full.
            switch (PrecheckKeysetCardinality(rawKeyset.CanonicalContentJcsUtf8.Span))
            {
                case InputPrecheckResult.LimitExceeded:
                    return Fail(PackageFailureCode.LimitExceeded, RootTrustEvidenceCode.KeysetSchemaInvalid);

                case InputPrecheckResult.Valid:
                    break;

                default:
                    return Fail(PackageFailureCode.TrustSnapshotUnavailable, RootTrustEvidenceCode.KeysetSchemaInvalid);
            }

            // Revocation precheck failures other than LimitExceeded report
            // RevocationSnapshotStale, while keyset precheck failures report
            // TrustSnapshotUnavailable.
            switch (PrecheckRevocationCardinality(rawRevocations.CanonicalContentJcsUtf8.Span))
            {
                case InputPrecheckResult.LimitExceeded:
                    return Fail(PackageFailureCode.LimitExceeded, RootTrustEvidenceCode.RevocationSchemaInvalid);

                case InputPrecheckResult.Valid:
                    break;

                default:
                    return Fail(PackageFailureCode.RevocationSnapshotStale, RootTrustEvidenceCode.RevocationSchemaInvalid);
            }

            // Copied to arrays because the parse, hash and canonical comparison steps below all
            // take byte[] or spans of these copies.
            var keysetBytes = rawKeyset.CanonicalContentJcsUtf8.ToArray();
            var revocationBytes = rawRevocations.CanonicalContentJcsUtf8.ToArray();

            // The keyset is parsed and proven canonical before its hash is checked. A document
            // that hashes correctly but is not canonical still fails here with
            // KeysetSchemaInvalid.
            if (!TryParseKeyset(keysetBytes, out var keyset))
            {
                return Fail(PackageFailureCode.TrustSnapshotUnavailable, RootTrustEvidenceCode.KeysetSchemaInvalid);
            }

            // The signature at the next step covers only the declared hash string, so this
            // comparison is what binds the signature to these exact bytes.
            if (!HashMatches(keysetBytes, rawKeyset.DeclaredContentHash))
            {
                return Fail(PackageFailureCode.TrustSnapshotUnavailable, RootTrustEvidenceCode.KeysetHashMismatch);
            }

            // The keyset must name the pinned version and root key id. ValidateKeysetSemantics
            // then applies date and key-material rules against the policy clock.
            if (keyset.TrustRootVersion != pin.TrustRootVersion
                || keyset.RootKeyId != pin.RootKeyId
                || !ValidateKeysetSemantics(keyset, policy))
            {
                return Fail(PackageFailureCode.TrustSnapshotUnavailable, RootTrustEvidenceCode.KeysetSchemaInvalid);
            }

            // The declared algorithm must equal the pinned one before VerifyP1363 checks the root
            // signature over the declared hash with the pinned public key.
            if (rawKeyset.RootSignatureAlgorithmId != pin.SignatureAlgorithmId
                || !NwsMarkdownPackageTrustVerifier.VerifyP1363(
                    pin.SignatureAlgorithmId,
                    rawKeyset.DeclaredContentHash,
                    rawKeyset.RootSignatureBase64Url,
                    pin.RootPublicKeySpkiBase64Url))
            {
                return Fail(PackageFailureCode.TrustSnapshotUnavailable, RootTrustEvidenceCode.KeysetSignatureInvalid);
            }

            // Revocations run through the same parse, hash, pin and signature sequence as the
            // keyset, but every failure reports RevocationSnapshotStale.
            if (!TryParseRevocations(revocationBytes, out var revocations))
            {
                return Fail(PackageFailureCode.RevocationSnapshotStale, RootTrustEvidenceCode.RevocationSchemaInvalid);
            }

            if (!HashMatches(revocationBytes, rawRevocations.DeclaredContentHash))
            {
                return Fail(PackageFailureCode.RevocationSnapshotStale, RootTrustEvidenceCode.RevocationHashMismatch);
            }

            if (revocations.TrustRootVersion != pin.TrustRootVersion || revocations.RootKeyId != pin.RootKeyId)
            {
                return Fail(PackageFailureCode.RevocationSnapshotStale, RootTrustEvidenceCode.RevocationSchemaInvalid);
            }

            if (rawRevocations.RootSignatureAlgorithmId != pin.SignatureAlgorithmId
                || !NwsMarkdownPackageTrustVerifier.VerifyP1363(
                    pin.SignatureAlgorithmId,
                    rawRevocations.DeclaredContentHash,
                    rawRevocations.RootSignatureBase64Url,
                    pin.RootPublicKeySpkiBase64Url))
            {
                return Fail(PackageFailureCode.RevocationSnapshotStale, RootTrustEvidenceCode.RevocationSignatureInvalid);
            }

            // Worked case: issued at 10:00, now 11:00 the next day gives an age of 25 hours. That
            // fails online, where the limit is 24 hours, and passes offline, where it is 72. A
            // future issue time also fails; the first condition catches it before the negative age
            // matters.
            var revocationAge = policy.SnapshotNowUtc - revocations.IssuedAtUtc;
            if (revocations.IssuedAtUtc > policy.SnapshotNowUtc
                || revocations.ExpiresAtUtc < policy.SnapshotNowUtc
                || revocationAge > TimeSpan.FromHours(policy.IsOffline ? 72 : 24))
            {
                // Offline staleness is reported as a missing last-known-good grace window, not as
                // a stale snapshot.
                return policy.IsOffline
                    ? Fail(PackageFailureCode.LkgUnavailable, RootTrustEvidenceCode.OfflineGraceUnavailable)
                    : Fail(PackageFailureCode.RevocationSnapshotStale, RootTrustEvidenceCode.RevocationStale);
            }

            // Only path that builds the snapshot. The declared hashes are stored because they were
            // proven equal to the computed ones.
            return RootTrustVerificationResult.Succeed(new VerifiedTrustSnapshots(
                keyset,
                rawKeyset.DeclaredContentHash,
                revocations,
                rawRevocations.DeclaredContentHash));
        }

        /// <summary>
        /// Pin rules: trust root version exactly 1, a non-blank root key id, the fixed algorithm
        /// id, a strict base64url SPKI whose SHA-256 matches the pinned hash, and a key that
        /// imports fully and passes HasRequiredCurve.
        /// </summary>
        private static bool ValidatePin(PinnedMarkdownTrustRoot pin)
        {
            if (pin.TrustRootVersion != 1
                || string.IsNullOrWhiteSpace(pin.RootKeyId)
                || pin.SignatureAlgorithmId != "BRILEVIO-ECDSA-P256-SHA256-P1363/v1"
                || !TryDecodeStrictBase64Url(pin.RootPublicKeySpkiBase64Url, out var spki)
                || !HashMatches(spki, pin.RootPublicKeySpkiSha256))
            {
                return false;
            }

            try
            {
                using var key = ECDsa.Create();
                // consumed is compared to the length so that trailing bytes after the SPKI
                // structure make the pin invalid.
                key.ImportSubjectPublicKeyInfo(spki, out var consumed);
                return consumed == spki.Length && NwsMarkdownPackageTrustVerifier.HasRequiredCurve(key);
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException or PlatformNotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Keyset rules: between 1 and MaxSigningKeyCount keys, issued no later than now, not yet
        /// expired, and issued at most 7 days before SnapshotNowUtc. Each key must also be well
        /// formed, and keys adjacent in start time must overlap by at least 7 days.
        /// </summary>
        private static bool ValidateKeysetSemantics(
            ParsedTrustedKeysetContent keyset,
            PackageAcceptancePolicy policy)
        {
            if (keyset.SigningKeys.Length == 0
                || keyset.SigningKeys.Length > RootTrustInputLimitsV1.MaxSigningKeyCount
                || keyset.IssuedAtUtc > policy.SnapshotNowUtc
                || keyset.ExpiresAtUtc < policy.SnapshotNowUtc
                || policy.SnapshotNowUtc - keyset.IssuedAtUtc > TimeSpan.FromDays(7))
            {
                return false;
            }

            foreach (var candidate in keyset.SigningKeys)
            {
                // RevokedAtUtc is nullable. A lifted comparison with null is false, so a key that
                // was never revoked passes both revocation bounds, and a revocation time must fall
                // inside the key's validity window.
                if (candidate.AlgorithmId != "BRILEVIO-ECDSA-P256-SHA256-P1363/v1"
                    || candidate.ValidFromUtc >= candidate.ValidUntilUtc
                    || candidate.RevokedAtUtc < candidate.ValidFromUtc
                    || candidate.RevokedAtUtc > candidate.ValidUntilUtc
                    || !TryDecodeStrictBase64Url(candidate.PublicKeySpkiBase64Url, out var spki)
                    || !HashMatches(spki, candidate.SpkiHash))
                {
                    return false;
                }

                try
                {
                    using var key = ECDsa.Create();
                    // As in ValidatePin, the SPKI must be consumed in full and be on the required
                    // curve. Any one bad key rejects the whole keyset.
                    key.ImportSubjectPublicKeyInfo(spki, out var consumed);
                    if (consumed != spki.Length || !NwsMarkdownPackageTrustVerifier.HasRequiredCurve(key))
                    {
                        return false;
                    }
                }
                catch (Exception ex) when (ex is CryptographicException or ArgumentException or PlatformNotSupportedException)
                {
                    return false;
                }
            }

            // Sorted by start time; OrderBy is stable, so keys with equal start times keep their
            // keyset order.
            var members = keyset.SigningKeys
                .Select(static x => new VerifiedTrustedSigningKey(
                    x.AlgorithmId, x.KeyId, x.KeyVersion, x.PublicKeySpkiBase64Url,
                    x.RevokedAtUtc, x.SpkiHash, x.ValidFromUtc, x.ValidUntilUtc))
                .OrderBy(static x => x.ValidFromUtc)
                .ToArray();

            // Each key must still be valid at least 7 days after the next one starts. With A valid
            // from day 0 to day 30: B from day 20 overlaps by 10 days and passes; B from day 25
            // overlaps by 5 and fails; B from day 31 gives a negative overlap and fails. Only
            // adjacent pairs are compared.
            for (var i = 1; i < members.Length; i++)
            {
                if (members[i - 1].ValidUntilUtc - members[i].ValidFromUtc < TimeSpan.FromDays(7))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the keyset into ParsedTrustedKeysetContent, then writes it back in canonical form
        /// and demands byte equality with the input. Whitespace, escaping, number form or property
        /// order that differs from CanonicalKeyset's output therefore fails the parse.
        /// </summary>
        private static bool TryParseKeyset(byte[] bytes, out ParsedTrustedKeysetContent parsed)
        {
            parsed = null!;
            if (!TryReadDocument(bytes, out var field))
            {
                return false;
            }

            using (field)
            {
                // HasExactProperties enforces alphabetical order with no extra, missing or
                // duplicate names. That is why the GetProperty calls after it cannot throw for a
                // missing name.
                if (!HasExactProperties(
                        field.RootElement,
                        "expiresAtUtc", "issuedAtUtc", "keysetVersion", "rootKeyId", "signingKeys", "trustRootVersion")
                    || !TryReadUtc(field.RootElement.GetProperty("expiresAtUtc"), out var expiresAt)
                    || !TryReadUtc(field.RootElement.GetProperty("issuedAtUtc"), out var issuedAt)
                    || !field.RootElement.GetProperty("keysetVersion").TryGetUInt64(out var keysetVersion)
                    || !TryReadVisibleAscii(field.RootElement.GetProperty("rootKeyId"), out var rootKeyId)
                    || !field.RootElement.GetProperty("trustRootVersion").TryGetUInt32(out var trustRootVersion)
                    || field.RootElement.GetProperty("signingKeys").ValueKind is not JsonValueKind.Array)
                {
                    return false;
                }

                var builder = ImmutableArray.CreateBuilder<ParsedTrustedSigningKey>();
                foreach (var signing in field.RootElement.GetProperty("signingKeys").EnumerateArray())
                {
                    // Each key object has its own exact property list. keyVersion 0 is rejected,
                    // and revokedAtUtc may be JSON null.
                    if (!HasExactProperties(
                            signing,
                            "algorithmId", "keyId", "keyVersion", "publicKeySpkiBase64Url",
                            "revokedAtUtc", "spkiHash", "validFromUtc", "validUntilUtc")
                        || !TryReadVisibleAscii(signing.GetProperty("algorithmId"), out var algorithmId)
                        || !TryReadVisibleAscii(signing.GetProperty("keyId"), out var keyId)
                        || !signing.GetProperty("keyVersion").TryGetUInt64(out var keyVersion)
                        || keyVersion == 0
                        || !TryReadVisibleAscii(signing.GetProperty("publicKeySpkiBase64Url"), out var spki)
                        || !TryReadNullableUtc(signing.GetProperty("revokedAtUtc"), out var revokedAt)
                        || !TryReadVisibleAscii(signing.GetProperty("spkiHash"), out var spkiHash)
                        || !TryReadUtc(signing.GetProperty("validFromUtc"), out var validFrom)
                        || !TryReadUtc(signing.GetProperty("validUntilUtc"), out var validUntil))
                    {
                        return false;
                    }

                    builder.Add(new ParsedTrustedSigningKey(
                        algorithmId, keyId, keyVersion, spki, revokedAt, spkiHash, validFrom, validUntil));
                }

                var keys = builder.ToImmutable();
                // (KeyId, KeyVersion) pairs must be unique and already sorted by ordinal KeyId,
                // then by KeyVersion. The same KeyId may appear more than once with different
                // versions.
                var orderedIdentities = keys.Select(static x => (x.KeyId, x.KeyVersion)).ToArray();
                if (keys.Length == 0
                    || keys.Length > RootTrustInputLimitsV1.MaxSigningKeyCount
                    || orderedIdentities.Distinct().Count() != orderedIdentities.Length
                    || !orderedIdentities.SequenceEqual(
                        orderedIdentities.OrderBy(static x => x.KeyId, StringComparer.Ordinal)
                            .ThenBy(static x => x.KeyVersion)))
                {
                    return false;
                }

                parsed = new ParsedTrustedKeysetContent(
                    expiresAt,
                    issuedAt,
                    keysetVersion,
                    rootKeyId,
                    keys,
                    trustRootVersion);

                // The final proof of canonical form. Any input byte that the writer would not
                // reproduce makes the keyset invalid.
                return CanonicalKeyset(parsed).AsSpan().SequenceEqual(bytes);
            }
        }

        /// <summary>
        /// Same approach as TryParseKeyset for the revocation document, whose seven properties must
        /// appear in alphabetical order. Id arrays may be empty but must be sorted and distinct.
        /// </summary>
        private static bool TryParseRevocations(byte[] bytes, out ParsedRevocationContent parsed)
        {
            parsed = null!;
            if (!TryReadDocument(bytes, out var field))
            {
                return false;
            }

            using (field)
            {
                if (!HasExactProperties(
                        field.RootElement,
                        "expiresAtUtc", "issuedAtUtc", "revokedKeyIds", "revokedPackageIds",
                        "rootKeyId", "trustRootVersion", "version")
                    || !TryReadUtc(field.RootElement.GetProperty("expiresAtUtc"), out var expiresAt)
                    || !TryReadUtc(field.RootElement.GetProperty("issuedAtUtc"), out var issuedAt)
                    || !TryReadStringArray(field.RootElement.GetProperty("revokedKeyIds"), out var keyIds)
                    || !TryReadStringArray(field.RootElement.GetProperty("revokedPackageIds"), out var packageIds)
                    || !TryReadVisibleAscii(field.RootElement.GetProperty("rootKeyId"), out var rootKeyId)
                    || !field.RootElement.GetProperty("trustRootVersion").TryGetUInt32(out var trustRootVersion)
                    || !field.RootElement.GetProperty("version").TryGetUInt64(out var version))
                {
                    return false;
                }

                parsed = new ParsedRevocationContent(
                    expiresAt,
                    issuedAt,
                    keyIds,
                    packageIds,
                    rootKeyId,
                    trustRootVersion,
                    version);
                // Byte equality with the canonical output rejects any other serialization of the
                // same content.
                return CanonicalRevocations(parsed).AsSpan().SequenceEqual(bytes);
            }
        }

        /// <summary>
        /// Finds the first root-level signingKeys property without building a document, checks that
        /// it is an array of objects, and counts them. It stops as soon as the count passes
        /// MaxSigningKeyCount. An empty array or a missing property gives SchemaInvalid.
        /// </summary>
        private static InputPrecheckResult PrecheckKeysetCardinality(ReadOnlySpan<byte> bytes)
        {
            try
            {
                var reader = new Utf8JsonReader(bytes, new JsonReaderOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 8
                });
                while (reader.Read())
                {
                    // Root object property names sit at depth 1, so a nested property named
                    // signingKeys is ignored.
                    if (reader.TokenType != JsonTokenType.PropertyName || reader.CurrentDepth != 1 || !reader.ValueTextEquals("signingKeys"))
                    {
                        continue;
                    }

                    if (!reader.Read() || reader.TokenType != JsonTokenType.StartArray)
                    {
                        return InputPrecheckResult.SchemaInvalid;
                    }

                    var count = 0;
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        if (reader.TokenType != JsonTokenType.StartObject || reader.CurrentDepth != 2)
                        {
                            return InputPrecheckResult.SchemaInvalid;
                        }

                        if (++count > RootTrustInputLimitsV1.MaxSigningKeyCount)
                        {
                            return InputPrecheckResult.LimitExceeded;
                        }

                        // Skip moves past the whole key object, so its content is neither counted
                        // nor checked here; TryParseKeyset validates it later.
                        reader.Skip();
                    }

                    return reader.TokenType == JsonTokenType.EndArray && count > 0
                        ? InputPrecheckResult.Valid
                        : InputPrecheckResult.SchemaInvalid;
                }

                // Reached only when no root-level signingKeys property exists.
                return InputPrecheckResult.SchemaInvalid;
            }
            catch (JsonException)
            {
                return InputPrecheckResult.SchemaInvalid;
            }
        }

        /// <summary>
        /// Counts both revocation arrays against their own limits in one streaming pass. A repeated
        /// property name is SchemaInvalid, array items must be strings, and both properties must be
        /// present.
        /// </summary>
        private static InputPrecheckResult PrecheckRevocationCardinality(ReadOnlySpan<byte> bytes)
        {
            try
            {
                var reader = new Utf8JsonReader(bytes, new JsonReaderOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 8
                });
                var seenKeyIds = false;
                var seenPackageIds = false;
                while (reader.Read())
                {
                    // Only root-level names are considered, and names other than the two arrays
                    // are skipped here. The full parse checks them later.
                    if (reader.TokenType != JsonTokenType.PropertyName || reader.CurrentDepth != 1)
                    {
                        continue;
                    }

                    int limit;
                    if (reader.ValueTextEquals("revokedKeyIds"))
                    {
                        if (seenKeyIds)
                        {
                            return InputPrecheckResult.SchemaInvalid;
                        }

                        seenKeyIds = true;
                        limit = RootTrustInputLimitsV1.MaxRevokedKeyIdCount;
                    }
                    else if (reader.ValueTextEquals("revokedPackageIds"))
                    {
                        if (seenPackageIds)
                        {
                            return InputPrecheckResult.SchemaInvalid;
                        }

                        seenPackageIds = true;
                        limit = RootTrustInputLimitsV1.MaxRevokedPackageIdCount;
                    }
                    else
                    {
                        continue;
                    }

                    if (!reader.Read() || reader.TokenType != JsonTokenType.StartArray)
                    {
                        return InputPrecheckResult.SchemaInvalid;
                    }

                    var count = 0;
                    // Array items sit at depth 2, and any non-string item, such as a nested array,
                    // ends the check at once.
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        if (reader.TokenType != JsonTokenType.String || reader.CurrentDepth != 2)
                        {
                            return InputPrecheckResult.SchemaInvalid;
                        }

                        if (++count > limit)
                        {
                            return InputPrecheckResult.LimitExceeded;
                        }
                    }

                    // The inner loop also ends when the reader runs out of tokens; this catches
                    // input that ends inside the array.
                    if (reader.TokenType != JsonTokenType.EndArray)
                    {
                        return InputPrecheckResult.SchemaInvalid;
                    }
                }

                return seenKeyIds && seenPackageIds
                    ? InputPrecheckResult.Valid
                    : InputPrecheckResult.SchemaInvalid;
            }
            catch (JsonException)
            {
                return InputPrecheckResult.SchemaInvalid;
            }
        }

        /// <summary>
        /// Rejects empty input and a leading UTF-8 byte order mark, then checks that the bytes are
        /// valid UTF-8 with StrictUtf8 before parsing JSON without comments or trailing commas, up
        /// to depth 8. The root must be an object.
        /// </summary>
        private static bool TryReadDocument(byte[] bytes, out JsonDocument document)
        {
            document = null!;
            if (bytes.Length == 0 || bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf)
            {
                return false;
            }

            try
            {
                // The decoded string is discarded; the call exists only for the exception it
                // throws on invalid bytes.
                StrictUtf8.GetString(bytes);
                document = JsonDocument.Parse(bytes, new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 8
                });
                return document.RootElement.ValueKind is JsonValueKind.Object;
            }
            catch (Exception ex) when (ex is DecoderFallbackException or JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// True only for an object whose property names equal the list exactly, in order, under
        /// ordinal comparison. Order, duplicates, extra names and missing names all cause a
        /// mismatch.
        /// </summary>
        private static bool HasExactProperties(JsonElement value, params string[] names)
        {
            return value.ValueKind is JsonValueKind.Object
                && value.EnumerateObject().Select(static x => x.Name).SequenceEqual(names, StringComparer.Ordinal);
        }

        /// <summary>
        /// Accepts a non-empty JSON string made only of characters from '!' to '~'. Spaces, control
        /// characters and non-ASCII text all fail.
        /// </summary>
        private static bool TryReadVisibleAscii(JsonElement value, out string result)
        {
            result = string.Empty;
            if (value.ValueKind is not JsonValueKind.String)
            {
                return false;
            }

            var text = value.GetString();
            if (string.IsNullOrEmpty(text) || text.Any(static c => c is < '!' or > '~'))
            {
                return false;
            }

            result = text;
            return true;
        }

        /// <summary>
        /// Only strings in UtcFormat parse. AdjustToUniversal gives a zero offset, so values
        /// compare directly with the policy clock.
        /// </summary>
        private static bool TryReadUtc(JsonElement value, out DateTimeOffset result)
        {
            result = default;
            return value.ValueKind is JsonValueKind.String
                && value.GetString() is { } text
                && DateTimeOffset.TryParseExact(
                    text,
                    UtcFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out result);
        }

        /// <summary>
        /// JSON null gives success with a null result, while any other non-timestamp fails. A
        /// missing value is never treated as null here.
        /// </summary>
        private static bool TryReadNullableUtc(JsonElement value, out DateTimeOffset? result)
        {
            result = null;
            if (value.ValueKind is JsonValueKind.Null)
            {
                return true;
            }

            if (!TryReadUtc(value, out var utc))
            {
                return false;
            }

            result = utc;
            return true;
        }

        /// <summary>
        /// Every item must be visible ASCII, and the array must be distinct and in strict ordinal
        /// order. For example, ["a","b"] passes, but ["b","a"] and ["a","a"] fail.
        /// </summary>
        private static bool TryReadStringArray(JsonElement value, out ImmutableArray<string> result)
        {
            result = [];
            if (value.ValueKind is not JsonValueKind.Array)
            {
                return false;
            }

            var builder = ImmutableArray.CreateBuilder<string>();
            foreach (var item in value.EnumerateArray())
            {
                if (!TryReadVisibleAscii(item, out var text))
                {
                    return false;
                }

                builder.Add(text);
            }

            var array = builder.ToArray();
            if (array.Distinct(StringComparer.Ordinal).Count() != array.Length
                || !array.SequenceEqual(array.OrderBy(static x => x, StringComparer.Ordinal), StringComparer.Ordinal))
            {
                return false;
            }

            result = builder.ToImmutable();
            return true;
        }

        /// <summary>
        /// Writes properties in the same alphabetical order that HasExactProperties demands.
        /// TryParseKeyset compares these bytes with the input.
        /// </summary>
        private static byte[] CanonicalKeyset(ParsedTrustedKeysetContent value)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, WriterOptions))
            {
                writer.WriteStartObject();
                writer.WriteString("expiresAtUtc", FormatUtc(value.ExpiresAtUtc));
                writer.WriteString("issuedAtUtc", FormatUtc(value.IssuedAtUtc));
                writer.WriteNumber("keysetVersion", value.KeysetVersion);
                writer.WriteString("rootKeyId", value.RootKeyId);
                writer.WritePropertyName("signingKeys");
                writer.WriteStartArray();
                foreach (var key in value.SigningKeys)
                {
                    writer.WriteStartObject();
                    writer.WriteString("algorithmId", key.AlgorithmId);
                    writer.WriteString("keyId", key.KeyId);
                    writer.WriteNumber("keyVersion", key.KeyVersion);
                    writer.WriteString("publicKeySpkiBase64Url", key.PublicKeySpkiBase64Url);
                    // A null revocation time is written as JSON null, not left out, matching the
                    // parser's fixed property list.
                    if (key.RevokedAtUtc.HasValue)
                    {
                        writer.WriteString("revokedAtUtc", FormatUtc(key.RevokedAtUtc.Value));
                    }
                    else
                    {
                        writer.WriteNull("revokedAtUtc");
                    }

                    writer.WriteString("spkiHash", key.SpkiHash);
                    writer.WriteString("validFromUtc", FormatUtc(key.ValidFromUtc));
                    writer.WriteString("validUntilUtc", FormatUtc(key.ValidUntilUtc));
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
                writer.WriteNumber("trustRootVersion", value.TrustRootVersion);
                writer.WriteEndObject();
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Mirror of CanonicalKeyset for the revocation document, with the property order
        /// TryParseRevocations requires.
        /// </summary>
        private static byte[] CanonicalRevocations(ParsedRevocationContent value)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, WriterOptions))
            {
                writer.WriteStartObject();
                writer.WriteString("expiresAtUtc", FormatUtc(value.ExpiresAtUtc));
                writer.WriteString("issuedAtUtc", FormatUtc(value.IssuedAtUtc));
                writer.WritePropertyName("revokedKeyIds");
                writer.WriteStartArray();
                foreach (var item in value.RevokedKeyIds)
                {
                    writer.WriteStringValue(item);
                }

                writer.WriteEndArray();
                writer.WritePropertyName("revokedPackageIds");
                writer.WriteStartArray();
                foreach (var item in value.RevokedPackageIds)
                {
                    writer.WriteStringValue(item);
                }

                writer.WriteEndArray();
                writer.WriteString("rootKeyId", value.RootKeyId);
                writer.WriteNumber("trustRootVersion", value.TrustRootVersion);
                writer.WriteNumber("version", value.Version);
                writer.WriteEndObject();
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Converts to UTC first, so the literal Z in UtcFormat is true for any input offset.
        /// </summary>
        private static string FormatUtc(DateTimeOffset value)
        {
            return value.ToUniversalTime().ToString(UtcFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rejects the expected value unless IsUpperSha256 accepts it, then compares the decoded
        /// bytes with the computed SHA-256 using FixedTimeEquals.
        /// </summary>
        private static bool HashMatches(ReadOnlySpan<byte> value, string expectedUpperHex)
        {
            if (!NwsMarkdownCanonicalizer.IsUpperSha256(expectedUpperHex))
            {
                return false;
            }

            try
            {
                var expected = Convert.FromHexString(expectedUpperHex);
                var actual = SHA256.HashData(value);
                return CryptographicOperations.FixedTimeEquals(expected, actual);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts only unpadded base64url whose decode re-encodes to the same text. Non-zero
        /// unused trailing bits and '=' characters therefore fail.
        /// </summary>
        private static bool TryDecodeStrictBase64Url(string value, out byte[] decoded)
        {
            decoded = [];
            if (string.IsNullOrEmpty(value) || value.Any(static c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            {
                return false;
            }

            try
            {
                var padded = value.Replace('-', '+').Replace('_', '/');
                // Restores padding. A length of 43 gets one '=' and a length of 42 gets two. A
                // length of 41, remainder 1, gets three, which FromBase64String rejects with
                // FormatException.
                padded += new string('=', (4 - padded.Length % 4) % 4);
                decoded = Convert.FromBase64String(padded);
                var roundTrip = Convert.ToBase64String(decoded).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                return string.Equals(value, roundTrip, StringComparison.Ordinal);
            }
            catch (FormatException)
            {
                decoded = [];
                return false;
            }
        }

        /// <summary>
        /// Single exit for failures, pairing a caller-facing failure code with an evidence code for
        /// the step that failed.
        /// </summary>
        private static RootTrustVerificationResult Fail(PackageFailureCode failure, RootTrustEvidenceCode evidence)
        {
            return RootTrustVerificationResult.Fail(failure, evidence);
        }

        /// <summary>
        /// Outcome of the streaming prechecks. Verify maps LimitExceeded to
        /// PackageFailureCode.LimitExceeded and any other non-Valid value to a schema failure.
        /// </summary>
        private enum InputPrecheckResult
        {
            Valid,
            SchemaInvalid,
            LimitExceeded
        }
    }
}
