/*
 * Decides whether every node and attachment reference in a parsed Markdown document may be used,
 * and returns either a snapshot or a failure code. Authorize runs its steps in a fixed order: it
 * validates the context, resolves and checks the session, then resolves the attachment scan
 * policy. It then builds a sorted, de-duplicated lookup list, resolves all lookups in one batch
 * and pairs each answer with its lookup. Each pair passes the access checks and
 * TryValidateEvidence, which also keeps a running attachment byte total. The authorized references
 * are sorted and hashed, and every failure after the session check is reported as
 * TargetUnavailable.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.Markdown;

public sealed class MarkdownReferenceAuthorizationService : IMarkdownReferenceAuthorizationService
{
    private readonly IMarkdownSessionAuthority _sessionAuthority;
    private readonly IMarkdownReferenceAuthority _referenceAuthority;
    private readonly IMarkdownAttachmentScanPolicyAuthority _scanPolicyAuthority;

    public MarkdownReferenceAuthorizationService(
        IMarkdownSessionAuthority sessionAuthority,
        IMarkdownReferenceAuthority referenceAuthority,
        IMarkdownAttachmentScanPolicyAuthority scanPolicyAuthority)
    {
        // The null checks happen here, so Authorize can call the three authorities without
        // checking them again.
        _sessionAuthority = sessionAuthority ?? throw new ArgumentNullException(nameof(sessionAuthority));
        _referenceAuthority = referenceAuthority ?? throw new ArgumentNullException(nameof(referenceAuthority));
        _scanPolicyAuthority = scanPolicyAuthority ?? throw new ArgumentNullException(nameof(scanPolicyAuthority));
    }

    public MarkdownReferenceAuthorizationResult Authorize(MarkdownReferenceAuthorizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The context is checked before any authority is called, so a malformed request never
        // reaches them.
        if (!MarkdownApplicationValidation.IsValid(request.Context) || request.Document is null)
        {
            return Failed(MarkdownApplicationFailureCode.InvalidRequest);
        }

        // This call has no try/catch around it, so an exception from the session authority reaches
        // the caller instead of becoming a failure code.
        var session = _sessionAuthority.Resolve(request.Context);
        if (!MarkdownApplicationValidation.IsValidSession(request.Context, session))
        {
            return Failed(MarkdownApplicationFailureCode.SessionInactive);
        }

        MarkdownAttachmentScanPolicy scanPolicy;
        // Any exception from the policy lookup becomes TargetUnavailable. The policy resolved here
        // is what every attachment's scan evidence must match later.
        try { scanPolicy = _scanPolicyAuthority.Resolve(request.Context); }
        catch { return Failed(MarkdownApplicationFailureCode.TargetUnavailable); }
        if (scanPolicy is null || !MarkdownApplicationValidation.Valid(scanPolicy.PolicyId) || scanPolicy.Version <= 0)
        {
            return Failed(MarkdownApplicationFailureCode.TargetUnavailable);
        }

        var lookups = BuildLookups(request.Document);
        IReadOnlyList<MarkdownReferenceResolution> batch;
        try
        {
            batch = _referenceAuthority.ResolveBatch(new MarkdownReferenceBatchRequest(
                request.Context.TenantId,
                request.Context.ActorUserId,
                request.Context.SessionId,
                request.Context.ProjectId,
                request.Context.ScopeId,
                lookups));
        }
        catch
        {
            return Failed(MarkdownApplicationFailureCode.TargetUnavailable);
        }

        // The count check, the duplicate check below and the per-lookup TryGetValue together
        // require exactly one answer per lookup. Missing, extra or repeated answers all fail.
        if (batch is null || batch.Count != lookups.Length)
        {
            return Failed(MarkdownApplicationFailureCode.TargetUnavailable);
        }

        var byLookup = new Dictionary<MarkdownReferenceLookup, MarkdownReferenceResolution>();
        foreach (var item in batch)
        {
            if (!byLookup.TryAdd(item.Lookup, item))
            {
                return Failed(MarkdownApplicationFailureCode.TargetUnavailable);
            }
        }

        var authorized = new List<AuthorizedMarkdownReference>(lookups.Length);
        // Passed by ref through every TryValidateEvidence call, so the attachment size limit
        // applies to the whole document and not to each attachment alone.
        long aggregateAttachmentBytes = 0;
        foreach (var lookup in lookups)
        {
            // The specific rejection reason is discarded, so callers only see TargetUnavailable
            // whichever check failed.
            if (!byLookup.TryGetValue(lookup, out var resolution)
                || resolution.ResolvedKind != lookup.Kind
                || resolution.TenantId != request.Context.TenantId
                || resolution.ProjectId != request.Context.ProjectId
                || !resolution.IsWithinRequestedScope
                || !resolution.Exists
                || !resolution.CanRead
                || !TryValidateEvidence(lookup, resolution.Evidence, scanPolicy, ref aggregateAttachmentBytes, out _))
            {
                return Failed(MarkdownApplicationFailureCode.TargetUnavailable);
            }

            // The version recorded is the resolver's actual version. For a node lookup, which asks
            // for version 0, this is where the real version enters the snapshot.
            authorized.Add(new AuthorizedMarkdownReference(lookup.Kind, lookup.TargetId, resolution.Evidence.ActualVersion));
        }

        // The list is sorted again because versions may now differ from the requested ones. A
        // fixed order keeps the snapshot hash the same for the same set of references.
        var ordered = authorized.OrderBy(x => x.Kind).ThenBy(x => x.TargetId).ThenBy(x => x.Version).ToArray();
        return new MarkdownReferenceAuthorizationResult(new MarkdownReferenceAuthorizationSnapshot(
            session,
            ordered,
            ComputeSnapshotHash(ordered)), null);
    }

    internal static bool TryValidateEvidence(
        MarkdownReferenceLookup lookup,
        MarkdownResolvedReferenceEvidence evidence,
        MarkdownAttachmentScanPolicy expectedScanPolicy,
        ref long aggregateAttachmentBytes,
        out MarkdownReferenceRejectionReason rejection)
    {
        rejection = MarkdownReferenceRejectionReason.None;
        if (evidence is null) { rejection = MarkdownReferenceRejectionReason.MetadataInvalid; return false; }
        // An actual version of 0 is always rejected. A requested version of 0 or less accepts any
        // version: requested 3 with actual 4 fails, while requested 0 with actual 4 passes.
        if (evidence.ActualVersion == 0 || (lookup.RequestedVersion > 0 && evidence.ActualVersion != lookup.RequestedVersion))
        {
            rejection = MarkdownReferenceRejectionReason.VersionMismatch;
            return false;
        }
        // Nodes only need node-typed evidence. All the checks that follow apply to attachments
        // only.
        if (lookup.Kind == MarkdownReferenceKind.Node)
        {
            if (evidence is not MarkdownResolvedNodeEvidence) { rejection = MarkdownReferenceRejectionReason.KindMismatch; return false; }
            return true;
        }
        if (evidence is not MarkdownResolvedAttachmentEvidence attachment) { rejection = MarkdownReferenceRejectionReason.KindMismatch; return false; }
        if (attachment.ByteLength < 0) { rejection = MarkdownReferenceRejectionReason.MetadataInvalid; return false; }
        // 26214400 bytes is 25 × 1024 × 1024. A file of exactly that size passes, because the test
        // is strictly greater than.
        if (attachment.ByteLength > 26214400L) { rejection = MarkdownReferenceRejectionReason.SingleAttachmentLimitExceeded; return false; }
        // Both the declared type and the type detected from the content must be in the allowed
        // set. Then they must match exactly, with case-sensitive ordinal comparison.
        if (attachment.DeclaredMediaType is null || !MarkdownAttachmentPolicyV1.MediaTypes.Contains(attachment.DeclaredMediaType) || attachment.DetectedMediaTypeByMagic is null || !MarkdownAttachmentPolicyV1.MediaTypes.Contains(attachment.DetectedMediaTypeByMagic))
        {
            rejection = MarkdownReferenceRejectionReason.MediaTypeForbidden; return false;
        }
        if (!string.Equals(attachment.DeclaredMediaType, attachment.DetectedMediaTypeByMagic, StringComparison.Ordinal))
        {
            rejection = MarkdownReferenceRejectionReason.MediaTypeMismatch; return false;
        }
        // OOXML types need a verified container whose media type equals the declared type. Every
        // other type must report NotApplicable and no container type.
        var requiresContainer = MarkdownAttachmentPolicyV1.OoxmlMediaTypes.Contains(attachment.DeclaredMediaType);
        if (requiresContainer && attachment.ContainerState != MarkdownAttachmentContainerState.Verified)
        {
            rejection = MarkdownReferenceRejectionReason.ContainerInspectionRequired; return false;
        }
        if (requiresContainer && !string.Equals(attachment.ContainerMediaType, attachment.DeclaredMediaType, StringComparison.Ordinal))
        {
            rejection = MarkdownReferenceRejectionReason.ContainerMismatch; return false;
        }
        if (!requiresContainer && (attachment.ContainerState != MarkdownAttachmentContainerState.NotApplicable || attachment.ContainerMediaType is not null))
        {
            rejection = MarkdownReferenceRejectionReason.ContainerUnexpected; return false;
        }
        if (attachment.ActiveContentState != MarkdownAttachmentActiveContentState.NoActiveContent)
        {
            rejection = MarkdownReferenceRejectionReason.ActiveContentDetected; return false;
        }
        if (attachment.PolyglotState != MarkdownAttachmentPolyglotState.NotPolyglot)
        {
            rejection = MarkdownReferenceRejectionReason.PolyglotDetected; return false;
        }
        if (attachment.ContentHash is null || !NwsMarkdownCanonicalizer.IsUpperSha256(attachment.ContentHash))
        {
            rejection = MarkdownReferenceRejectionReason.ContentHashInvalid; return false;
        }
        if (attachment.ScanState != MarkdownAttachmentScanState.Clean)
        {
            rejection = MarkdownReferenceRejectionReason.ScanNotClean; return false;
        }
        // Scan evidence must come from the same policy ID and version that Authorize resolved for
        // this request.
        if (attachment.ScanPolicyId is null || attachment.ScanPolicyId != expectedScanPolicy.PolicyId || attachment.ScanPolicyVersion != expectedScanPolicy.Version)
        {
            rejection = MarkdownReferenceRejectionReason.ScanPolicyMismatch; return false;
        }
        try
        {
            // The checked addition turns an overflowing total into a rejection instead of letting
            // it wrap to a negative number.
            aggregateAttachmentBytes = checked(aggregateAttachmentBytes + attachment.ByteLength);
        }
        catch (OverflowException)
        {
            rejection = MarkdownReferenceRejectionReason.AggregateAttachmentOverflow; return false;
        }
        // The total has already been updated when this check fails. 262144000 is ten times the
        // single-file limit, so ten attachments of 25 MiB pass but one more byte fails.
        if (aggregateAttachmentBytes > 262144000L)
        {
            rejection = MarkdownReferenceRejectionReason.AggregateAttachmentLimitExceeded; return false;
        }
        return true;
    }

    private static MarkdownReferenceLookup[] BuildLookups(ParsedMarkdownDocument document)
    {
        // Node lookups always ask for version 0, which means any version. Attachment lookups carry
        // the version written in the document.
        var nodes = document.NodeReferences.Select(x => new MarkdownReferenceLookup(MarkdownReferenceKind.Node, x.NodeId, 0));
        var attachments = document.AttachmentReferences.Select(x => new MarkdownReferenceLookup(MarkdownReferenceKind.Attachment, x.AttachmentId, x.Version));
        // Distinct removes repeated identical lookups. The same attachment referenced at two
        // different versions still produces two lookups.
        return nodes.Concat(attachments).Distinct()
            .OrderBy(x => x.Kind).ThenBy(x => x.TargetId).ThenBy(x => x.RequestedVersion)
            .ToArray();
    }

    private static string ComputeSnapshotHash(IEnumerable<AuthorizedMarkdownReference> references)
    {
        // The canonical text is a header line followed by one "Kind|TargetId|Version" line per
        // reference. Convert.ToHexString gives uppercase hexadecimal, so the result is 64
        // uppercase hex characters.
        var canonical = new StringBuilder("NwsMarkdownReferenceSnapshot/v1\n");
        foreach (var reference in references)
        {
            canonical.Append(reference.Kind).Append('|')
                .Append(reference.TargetId.ToString("D")).Append('|')
                .Append(reference.Version.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToString())));
    }

    private static MarkdownReferenceAuthorizationResult Failed(MarkdownApplicationFailureCode code)
    {
        // A failure always carries a null snapshot, and a success carries a null failure.
        return new MarkdownReferenceAuthorizationResult(null, new MarkdownApplicationFailure(code));
    }
}
