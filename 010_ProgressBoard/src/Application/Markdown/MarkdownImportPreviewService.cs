/*
 * Builds and rechecks customer Markdown import previews that are carried as protected tokens.
 * Prepare checks the draft's shape and hashes and derives a fingerprint. If the operation id
 * already has a stored preview with the same fingerprint, that preview is returned once its token
 * validates again. Otherwise Prepare runs Preflight against reference authorization and the import
 * authority, protects a serialized payload into a token and commits it to the repository. Validate
 * unprotects and decodes a token, matches it to the request and the stored record, then reruns
 * Preflight to compare expiry, session generation, snapshots and versions with current state.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.Markdown;

public sealed class MarkdownImportPreviewService : IMarkdownImportPreviewService
{
    /// <summary>
    /// Written into every payload and prefixed to every fingerprint input, so a token carrying
    /// another schema string fails PayloadMatchesRequest.
    /// </summary>
    public const string TokenSchema = "nws-markdown-import-preview/v1";
    /// <summary>
    /// Upper bound for the configured lifetime; the constructor rejects anything above it.
    /// </summary>
    private static readonly TimeSpan MaximumPreviewLifetime = TimeSpan.FromMinutes(15);

    private readonly IMarkdownReferenceAuthorizationService _referenceAuthorization;
    private readonly IMarkdownImportAuthority _importAuthority;
    private readonly IImportPreviewTokenProtector _tokenProtector;
    private readonly IMarkdownImportPreviewRepository _repository;
    /// <summary>
    /// Added to the authority time to get a token's expiry in Prepare, before that expiry is capped
    /// at the session's end.
    /// </summary>
    private readonly TimeSpan _previewLifetime;

    public MarkdownImportPreviewService(
        IMarkdownReferenceAuthorizationService referenceAuthorization,
        IMarkdownImportAuthority importAuthority,
        IImportPreviewTokenProtector tokenProtector,
        IMarkdownImportPreviewRepository repository,
        TimeSpan previewLifetime)
    {
        _referenceAuthorization = referenceAuthorization ??
            throw new ArgumentNullException(nameof(referenceAuthorization));
        _importAuthority = importAuthority ?? throw new ArgumentNullException(nameof(importAuthority));
        _tokenProtector = tokenProtector ?? throw new ArgumentNullException(nameof(tokenProtector));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        // The lifetime must lie in (0, 15 minutes]: for example, 15 minutes is accepted, while
        // zero, a negative span or 16 minutes throws.
        if (previewLifetime <= TimeSpan.Zero || previewLifetime > MaximumPreviewLifetime)
            throw new ArgumentOutOfRangeException(nameof(previewLifetime));
        _previewLifetime = previewLifetime;
    }

    /// <summary>
    /// Works once per OperationId: the boolean passed last is false only for a newly created
    /// preview and true when a stored one is returned.
    /// </summary>
    public PrepareMarkdownImportPreviewResult Prepare(PrepareMarkdownImportPreviewRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Shape and hash checks come first and yield the fingerprint, which ties an operation id
        // to one tenant, actor, session, project, scope, expected version and pair of draft
        // hashes.
        if (!TryValidateDraftRequest(request.Context, request.Document, out var fingerprint, out var failure))
            return PrepareFailed(failure!.Code);

        StoredMarkdownImportPreview? existing;
        // Any repository exception becomes PersistenceUnavailable rather than propagating.
        try { existing = _repository.Find(request.Context.OperationId); }
        catch { return PrepareFailed(MarkdownApplicationFailureCode.PersistenceUnavailable); }
        // For a repeated OperationId, a different fingerprint means the id is being used for
        // another request, which is a conflict. The same fingerprint returns the stored preview,
        // but only after Validate confirms that its token still matches current server state.
        if (existing is not null)
        {
            if (!string.Equals(existing.RequestFingerprint, fingerprint, StringComparison.Ordinal))
                return PrepareFailed(MarkdownApplicationFailureCode.OperationConflict);
            var storedValidation = Validate(new ValidateMarkdownImportPreviewRequest(
                request.Context,
                request.Document,
                existing.Preview.ProtectedToken));
            if (!storedValidation.IsSuccess)
                return PrepareFailed(storedValidation.Failure!.Code);
            return new PrepareMarkdownImportPreviewResult(existing.Preview, null, true);
        }

        var preflight = Preflight(request.Context, request.Document);
        if (!preflight.IsSuccess)
            return PrepareFailed(preflight.Failure!.Code);

        var session = preflight.References!.Session;
        var authority = preflight.Authority!;
        // Expiry is the authority's clock plus the lifetime, capped at the session's end. For
        // example, 10:00 plus 15 minutes gives 10:15, but a session ending at 10:10 caps it to
        // 10:10. A session ending at or before 10:00 leaves no window and fails as
        // SessionInactive.
        var expires = session.AuthorityTimeUtc.Add(_previewLifetime);
        if (expires > session.SessionExpiresAtUtc)
            expires = session.SessionExpiresAtUtc;
        if (expires <= session.AuthorityTimeUtc)
            return PrepareFailed(MarkdownApplicationFailureCode.SessionInactive);

        // The payload binds the token to the request identity, session generation, draft hash,
        // both versions and both snapshot hashes; Validate later checks each of these against the
        // request or a fresh Preflight.
        var payload = new ImportPreviewTokenPayload(
            TokenSchema,
            request.Context.OperationId,
            request.Context.TenantId,
            request.Context.ActorUserId,
            request.Context.SessionId,
            request.Context.ProjectId,
            request.Context.ScopeId,
            session.SessionGeneration,
            request.Document.ContentHash,
            authority.CurrentSourceVersion,
            authority.NextTargetVersion,
            preflight.References.ReferenceSnapshotHash,
            authority.AclSnapshotHash,
            session.AuthorityTimeUtc,
            expires);
        var serialized = MarkdownImportPreviewTokenCodec.Serialize(payload);
        string token;
        // A protector exception, or a token outside the accepted characters or length, is reported
        // as TokenInvalid, so no preview is stored with an unusable token.
        try { token = _tokenProtector.Protect(serialized); }
        catch { return PrepareFailed(MarkdownApplicationFailureCode.TokenInvalid); }
        if (!ValidProtectedToken(token))
            return PrepareFailed(MarkdownApplicationFailureCode.TokenInvalid);

        // Customer-editable values come from the draft, and ToArray copies the body bytes so the
        // preview holds its own buffer.
        var preview = new MarkdownImportPreview(
            payload,
            new CustomerEditableMarkdownValues(
                request.Document.Frontmatter.Title,
                request.Document.Frontmatter.Slug,
                request.Document.CanonicalBodyUtf8.ToArray()),
            authority.ServerOwnedValues!,
            token,
            fingerprint);
        var stored = new StoredMarkdownImportPreview(request.Context.OperationId, fingerprint, preview);
        ImportPreviewCommitResult commit;
        // The repository's status decides whether this record was created, matched an existing one
        // or conflicted; any exception from it maps to PersistenceUnavailable.
        try { commit = _repository.CommitOnce(stored); }
        catch { return PrepareFailed(MarkdownApplicationFailureCode.PersistenceUnavailable); }

        // Created returns the committed preview as new, and Replayed is accepted only when the
        // stored fingerprint equals this one. Conflict maps to OperationConflict. Any other
        // combination, such as Replayed with a different fingerprint or a null Stored record,
        // falls through to PersistenceUnavailable.
        return commit.Status switch
        {
            ImportPreviewCommitStatus.Created when commit.Stored is not null =>
                new PrepareMarkdownImportPreviewResult(commit.Stored.Preview, null, false),
            ImportPreviewCommitStatus.Replayed when commit.Stored is not null &&
                commit.Stored.RequestFingerprint == fingerprint =>
                new PrepareMarkdownImportPreviewResult(commit.Stored.Preview, null, true),
            ImportPreviewCommitStatus.Conflict =>
                PrepareFailed(MarkdownApplicationFailureCode.OperationConflict),
            _ => PrepareFailed(MarkdownApplicationFailureCode.PersistenceUnavailable)
        };
    }

    /// <summary>
    /// Checks run in this order: request shape and token characters, unprotecting and decoding,
    /// payload against request, the stored record, then a fresh Preflight compared against the
    /// payload.
    /// </summary>
    public ValidateMarkdownImportPreviewResult Validate(ValidateMarkdownImportPreviewRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!TryValidateDraftRequest(
                request.Context,
                request.Document,
                out var fingerprint,
                out var draftFailure) || !ValidProtectedToken(request.ProtectedToken))
        {
            // When the draft passes but the token fails on characters or length, draftFailure is
            // null and the code falls back to TokenInvalid.
            return ValidateFailed(draftFailure?.Code ?? MarkdownApplicationFailureCode.TokenInvalid);
        }

        ImportPreviewTokenPayload? payload;
        try
        {
            // The unprotected bytes must decode to a payload whose re-serialization is
            // byte-identical, so any non-canonical JSON inside a token is rejected.
            if (!_tokenProtector.TryUnprotect(request.ProtectedToken, out var canonical) ||
                !MarkdownImportPreviewTokenCodec.TryDeserialize(canonical.Span, out payload))
            {
                return ValidateFailed(MarkdownApplicationFailureCode.TokenInvalid);
            }
        }
        catch
        {
            // Exceptions from the protector or the codec are reported as an invalid token.
            return ValidateFailed(MarkdownApplicationFailureCode.TokenInvalid);
        }
        // Identity, draft hash and expected source version in the payload must equal the
        // request's, so a token presented with another tenant, session, scope or draft fails here.
        if (payload is null || !PayloadMatchesRequest(payload, request.Context, request.Document))
            return ValidateFailed(MarkdownApplicationFailureCode.TokenInvalid);

        StoredMarkdownImportPreview? stored;
        try { stored = _repository.Find(request.Context.OperationId); }
        catch { return ValidateFailed(MarkdownApplicationFailureCode.PersistenceUnavailable); }
        // The token must be exactly the one stored for this operation, and the stored fingerprint
        // must match. A token that decodes correctly but was not committed for this operation id
        // is still rejected.
        if (stored is null ||
            stored.RequestFingerprint != fingerprint ||
            stored.Preview.ProtectedToken != request.ProtectedToken)
        {
            return ValidateFailed(MarkdownApplicationFailureCode.TokenInvalid);
        }

        var preflight = Preflight(request.Context, request.Document);
        if (!preflight.IsSuccess)
            return ValidateFailed(preflight.Failure!.Code);

        var session = preflight.References!.Session;
        var authority = preflight.Authority!;
        // Expiry is judged on the authority's clock, and equality counts as expired: an expiry of
        // 10:15 checked at authority time 10:15 fails.
        if (session.AuthorityTimeUtc >= payload.ExpiresAtUtc)
            return ValidateFailed(MarkdownApplicationFailureCode.PreviewExpired);
        // A different generation fails as SessionInactive even when the session id is unchanged.
        if (session.SessionGeneration != payload.SessionGeneration)
            return ValidateFailed(MarkdownApplicationFailureCode.SessionInactive);
        // A change in either the ACL snapshot or the reference snapshot since Prepare is reported
        // as AclSnapshotStale.
        if (authority.AclSnapshotHash != payload.AclSnapshotHash ||
            preflight.References.ReferenceSnapshotHash != payload.ReferenceSnapshotHash)
        {
            return ValidateFailed(MarkdownApplicationFailureCode.AclSnapshotStale);
        }
        // Both versions must still be the ones issued; Preflight has already required the current
        // source version to equal the expected one.
        if (authority.CurrentSourceVersion != payload.SourceVersion ||
            authority.NextTargetVersion != payload.TargetVersion)
        {
            return ValidateFailed(MarkdownApplicationFailureCode.VersionMismatch);
        }
        // The returned preview keeps the presented token and decoded payload. Its server-owned
        // values come from this fresh resolution and its customer values from the current
        // document.
        return new ValidateMarkdownImportPreviewResult(
            new MarkdownImportPreview(
                payload,
                new CustomerEditableMarkdownValues(
                    request.Document.Frontmatter.Title,
                    request.Document.Frontmatter.Slug,
                    request.Document.CanonicalBodyUtf8.ToArray()),
                authority.ServerOwnedValues!,
                request.ProtectedToken,
                fingerprint),
            null);
    }

    /// <summary>
    /// Shared by Prepare and Validate, it authorizes the document's references and then resolves
    /// the import authority. The authority is checked against the request, the reference session
    /// and the document hashes. On success both snapshots are returned; on failure both are null
    /// and Failure holds the first code reached.
    /// </summary>
    private PreflightResult Preflight(
        MarkdownRequestContext context,
        ParsedMarkdownDocument document)
    {
        // Reference authorization failures pass through with their own code.
        var references = _referenceAuthorization.Authorize(
            new MarkdownReferenceAuthorizationRequest(context, document));
        if (!references.IsSuccess)
            return new PreflightResult(null, null, references.Failure);

        MarkdownImportAuthoritySnapshot? authority;
        try
        {
            // The authority is resolved from the context and the draft's content and
            // attachment-manifest hashes; any exception becomes TargetUnavailable.
            authority = _importAuthority.Resolve(new MarkdownImportAuthorityRequest(
                context,
                document.ContentHash,
                document.AttachmentManifestHash));
        }
        catch
        {
            return new PreflightResult(
                null,
                null,
                new MarkdownApplicationFailure(MarkdownApplicationFailureCode.TargetUnavailable));
        }
        // A snapshot that is missing, unavailable or belongs to another tenant, project or scope
        // is reported as TargetUnavailable in every case.
        if (authority is null || !authority.IsAvailable ||
            authority.TenantId != context.TenantId ||
            authority.ProjectId != context.ProjectId ||
            authority.ScopeId != context.ScopeId)
        {
            return new PreflightResult(
                null,
                null,
                new MarkdownApplicationFailure(MarkdownApplicationFailureCode.TargetUnavailable));
        }
        // The ACL hash must be uppercase SHA-256 text and server values must exist before later
        // steps compare against them.
        if (authority.AclSnapshotHash is null ||
            !NwsMarkdownCanonicalizer.IsUpperSha256(authority.AclSnapshotHash) ||
            authority.ServerOwnedValues is null)
        {
            return new PreflightResult(
                null,
                null,
                new MarkdownApplicationFailure(MarkdownApplicationFailureCode.SchemaInvalid));
        }
        // The source version must equal the caller's expected version, the target must be strictly
        // greater, and the server values must carry the same two numbers. For example, expected 7
        // with current 7 and next 8 passes, while current 8 or next 7 fails.
        if (authority.CurrentSourceVersion != context.ExpectedSourceVersion ||
            authority.NextTargetVersion <= authority.CurrentSourceVersion ||
            authority.ServerOwnedValues.SourceVersion != authority.CurrentSourceVersion ||
            authority.ServerOwnedValues.TargetVersion != authority.NextTargetVersion)
        {
            return new PreflightResult(
                null,
                null,
                new MarkdownApplicationFailure(MarkdownApplicationFailureCode.VersionMismatch));
        }
        // The authority and the reference session must agree on the ACL snapshot; a disagreement
        // is reported as TargetUnavailable.
        if (authority.AclSnapshotHash != references.Snapshot!.Session.AclSnapshotHash)
        {
            return new PreflightResult(
                null,
                null,
                new MarkdownApplicationFailure(MarkdownApplicationFailureCode.TargetUnavailable));
        }
        // Last, the server-owned values are checked on their own and against the document's
        // hashes.
        var serverFailure = ValidateServerValues(
            authority.ServerOwnedValues,
            document.ContentHash,
            document.AttachmentManifestHash);
        if (serverFailure is not null)
            return new PreflightResult(null, null, new MarkdownApplicationFailure(serverFailure.Value));
        return new PreflightResult(references.Snapshot, authority, null);
    }

    /// <summary>
    /// Checks, in order, context validity, frontmatter shape, title and slug, then hashes, and
    /// stops at the first failing group with InvalidRequest, SchemaInvalid, ContentInvalid or
    /// HashMismatch. The fingerprint is set only on success; on failure it stays empty.
    /// </summary>
    private static bool TryValidateDraftRequest(
        MarkdownRequestContext context,
        ParsedMarkdownDocument document,
        out string fingerprint,
        out MarkdownApplicationFailure? failure)
    {
        fingerprint = string.Empty;
        failure = null;
        if (!MarkdownApplicationValidation.IsValid(context) || document is null)
        {
            failure = new MarkdownApplicationFailure(MarkdownApplicationFailureCode.InvalidRequest);
            return false;
        }
        // The draft must be a customer import with no document or node id, the fixed schema and
        // role, and exactly the customer field set: same count, every required key present and no
        // server-owned key.
        if (document.Frontmatter.Direction != DocumentDirection.CustomerImportDraft ||
            document.Frontmatter.DocumentId.HasValue ||
            document.Frontmatter.NodeId.HasValue ||
            document.Frontmatter.Schema != "nws-project-markdown/v1" ||
            document.Frontmatter.DocumentRole != "ProjectKnowledge" ||
            document.Frontmatter.Fields.Count !=
                NwsMarkdownDialectPolicy.CustomerImportFieldOrder.Count ||
            NwsMarkdownDialectPolicy.CustomerImportFieldOrder.Any(key =>
                !document.Frontmatter.Fields.ContainsKey(key)) ||
            document.Frontmatter.Fields.Keys.Any(
                NwsMarkdownDialectPolicy.ServerOwnedFields.Contains))
        {
            failure = new MarkdownApplicationFailure(MarkdownApplicationFailureCode.SchemaInvalid);
            return false;
        }
        // Length counts UTF-16 code units, so the title must have 1 to 200 of them and already be
        // in Unicode NFC form.
        if (document.Frontmatter.Title.Length is < 1 or > 200 ||
            !document.Frontmatter.Title.IsNormalized(NormalizationForm.FormC) ||
            !NwsMarkdownCanonicalizer.IsCanonicalSlug(document.Frontmatter.Slug))
        {
            failure = new MarkdownApplicationFailure(MarkdownApplicationFailureCode.ContentInvalid);
            return false;
        }
        // Both hashes must be uppercase SHA-256 text and must equal values recomputed from the
        // canonical body and the attachment references, so claimed hashes that disagree with the
        // content fail.
        if (!NwsMarkdownCanonicalizer.IsUpperSha256(document.ContentHash) ||
            !NwsMarkdownCanonicalizer.IsUpperSha256(document.AttachmentManifestHash) ||
            NwsMarkdownCanonicalizer.Sha256Upper(document.CanonicalBodyUtf8.Span) != document.ContentHash ||
            NwsMarkdownCanonicalizer
                .ComputeAttachmentManifestHash(document.AttachmentReferences) !=
                    document.AttachmentManifestHash)
        {
            failure = new MarkdownApplicationFailure(MarkdownApplicationFailureCode.HashMismatch);
            return false;
        }
        // Hashes the schema, each identity value, the expected source version, the operation id
        // and both draft hashes, joined by U+001F so adjacent fields cannot run together.
        // Invariant culture keeps the number text stable. Title and slug are not inputs.
        fingerprint = Sha(string.Create(
            CultureInfo.InvariantCulture,
            $"{TokenSchema}\u001F{context.TenantId.Value}\u001F{context.ActorUserId.Value}\u001F" +
            $"{context.SessionId.Value}\u001F{context.ProjectId.Value}\u001F{context.ScopeId.Value}\u001F" +
            $"{context.ExpectedSourceVersion}\u001F{context.OperationId.Value}\u001F" +
            $"{document.ContentHash}\u001F{document.AttachmentManifestHash}"));
        return true;
    }

    /// <summary>
    /// Compares the values the request can supply. Snapshot hashes, generation and times are
    /// checked here only for form; Validate compares them with current state later.
    /// </summary>
    private static bool PayloadMatchesRequest(
        ImportPreviewTokenPayload payload,
        MarkdownRequestContext context,
        ParsedMarkdownDocument document)
    {
        return payload.Schema == TokenSchema &&
            payload.OperationId == context.OperationId &&
            payload.TenantId == context.TenantId &&
            payload.ActorUserId == context.ActorUserId &&
            payload.SessionId == context.SessionId &&
            payload.ProjectId == context.ProjectId &&
            payload.ScopeId == context.ScopeId &&
            payload.DraftHash == document.ContentHash &&
            payload.SourceVersion == context.ExpectedSourceVersion &&
            payload.TargetVersion > payload.SourceVersion &&
            NwsMarkdownCanonicalizer.IsUpperSha256(payload.ReferenceSnapshotHash) &&
            NwsMarkdownCanonicalizer.IsUpperSha256(payload.AclSnapshotHash) &&
            MarkdownApplicationValidation.Valid(payload.SessionGeneration) &&
            MarkdownApplicationValidation.IsCanonicalUtc(payload.IssuedAtUtc) &&
            MarkdownApplicationValidation.IsCanonicalUtc(payload.ExpiresAtUtc) &&
            payload.IssuedAtUtc < payload.ExpiresAtUtc;
    }

    /// <summary>
    /// Returns the code of the first failing group, or null when all pass. The groups are ids,
    /// versions, timestamps, hashes against the draft, then node type, state and retention class.
    /// </summary>
    private static MarkdownApplicationFailureCode? ValidateServerValues(
        ServerOwnedMarkdownValues values,
        string contentHash,
        string attachmentHash)
    {
        // DocumentId and NodeId must both be non-empty and equal to each other.
        if (values.DocumentId == Guid.Empty ||
            values.NodeId == Guid.Empty ||
            values.DocumentId != values.NodeId ||
            !MarkdownApplicationValidation.Valid(values.EntityId) ||
            !MarkdownApplicationValidation.Valid(values.EventCursor))
        {
            return MarkdownApplicationFailureCode.ContentInvalid;
        }
        // Zero is not a valid source version and the target must be higher, so 0 to 1 and 5 to 5
        // both fail.
        if (values.SourceVersion == 0 || values.TargetVersion <= values.SourceVersion)
            return MarkdownApplicationFailureCode.VersionMismatch;
        // UpdatedAtUtc may equal CreatedAtUtc but may not precede it.
        if (!MarkdownApplicationValidation.IsCanonicalUtc(values.CreatedAtUtc) ||
            !MarkdownApplicationValidation.IsCanonicalUtc(values.UpdatedAtUtc) ||
            values.UpdatedAtUtc < values.CreatedAtUtc)
        {
            return MarkdownApplicationFailureCode.TimestampInvalid;
        }
        if (values.ContentHash is null ||
            !NwsMarkdownCanonicalizer.IsUpperSha256(values.ContentHash) ||
            values.ContentHash != contentHash ||
            values.AttachmentManifestHash is null ||
            !NwsMarkdownCanonicalizer.IsUpperSha256(values.AttachmentManifestHash) ||
            values.AttachmentManifestHash != attachmentHash)
        {
            return MarkdownApplicationFailureCode.HashMismatch;
        }
        // Only Published nodes of a customer node type with a listed retention class pass.
        if (!NwsMarkdownDialectPolicy.CustomerNodeTypes.Contains(values.NodeType) ||
            values.State != "Published" ||
            !MarkdownRetentionClassV1.Values.Contains(values.RetentionClass))
        {
            return MarkdownApplicationFailureCode.SchemaInvalid;
        }
        return null;
    }

    /// <summary>
    /// Accepts 1 to 32,768 characters from '!' to '~', so an empty string, spaces, control
    /// characters and non-ASCII text all fail.
    /// </summary>
    private static bool ValidProtectedToken(string value)
    {
        return !string.IsNullOrEmpty(value) &&
            value.Length <= 32_768 &&
            // Exact ProtectedToken boundary: visible ASCII only.
            value.All(character => character is >= '!' and <= '~');
    }

    /// <summary>
    /// Gives the uppercase hex SHA-256 of the UTF-8 bytes, 64 characters long, matching the
    /// uppercase form required of the other hashes here.
    /// </summary>
    private static string Sha(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Failure results carry no preview and false as the last argument.
    /// </summary>
    private static PrepareMarkdownImportPreviewResult PrepareFailed(
        MarkdownApplicationFailureCode code)
    {
        return new PrepareMarkdownImportPreviewResult(
            null,
            new MarkdownApplicationFailure(code),
            false);
    }

    private static ValidateMarkdownImportPreviewResult ValidateFailed(
        MarkdownApplicationFailureCode code)
    {
        return new ValidateMarkdownImportPreviewResult(
            null,
            new MarkdownApplicationFailure(code));
    }

    /// <summary>
    /// Success requires both snapshots and no failure; each failure path in Preflight builds it
    /// with two nulls.
    /// </summary>
    private sealed record PreflightResult(
        MarkdownReferenceAuthorizationSnapshot? References,
        MarkdownImportAuthoritySnapshot? Authority,
        MarkdownApplicationFailure? Failure)
    {
        public bool IsSuccess => References is not null && Authority is not null && Failure is null;
    }
}
