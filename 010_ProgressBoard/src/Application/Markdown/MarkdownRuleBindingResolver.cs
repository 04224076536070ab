/*
 * Turns rule-binding templates for a markdown document into a binding manifest through a chain of
 * gates, auditing outcomes once the authority snapshot is accepted. Resolve checks the request
 * shape, asks the authority for a snapshot of session, runtime and capability evidence, and
 * re-checks that snapshot against the request. It then validates capabilities, builds one binding
 * per template, and has the policy module validate them and create the manifest. Bound and
 * rejected outcomes both go through the audit writer with a fingerprint over a hand-built JSON
 * payload. Shape and authority failures return without any audit.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.Markdown;

public sealed class MarkdownRuleBindingResolver : IMarkdownRuleBindingResolver
{
    /// <summary>
    /// Relaxed escaping leaves characters such as non-ASCII text unescaped in Quote output; the
    /// fingerprint and runtime hashes are taken over these bytes, so changing the encoder changes
    /// every hash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private readonly IBrilevioSignedPolicyModule _policyModule;
    private readonly IRuleBindingAuthority _authority;
    private readonly IRuleBindingAuditWriter _auditWriter;

    public MarkdownRuleBindingResolver(
        IBrilevioSignedPolicyModule policyModule,
        IRuleBindingAuthority authority,
        IRuleBindingAuditWriter auditWriter)
    {
        _policyModule = policyModule;
        _authority = authority;
        _auditWriter = auditWriter;
    }

    public ResolveRuleBindingsResult Resolve(ResolveRuleBindingsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Document);
        // Templates and document rules must match one-to-one by RuleId: same count, no repeated
        // template id and equal sorted sequences, so a duplicate id on either side fails. Each
        // scope template must also pass the policy module and match its rule's scope. Any breach
        // returns BindingInvalid with no audit.
        if (!ValidContext(request.Context) || !ValidRuntime(request.RuntimeContext) ||
            request.Templates.Count != request.Document.Rules.Count ||
            request.Templates.Select(x => x.RuleId).Distinct(StringComparer.Ordinal).Count() != request.Templates.Count ||
            !request.Templates.Select(x => x.RuleId).Order(StringComparer.Ordinal).SequenceEqual(
                request.Document.Rules.Select(x => x.RuleId).Order(StringComparer.Ordinal), StringComparer.Ordinal) ||
            request.Templates.Any(x => _policyModule.ValidateTemplate(x.ScopeTemplate) is not null) ||
            request.Templates.Any(template => !request.Document.Rules.Any(rule =>
                rule.RuleId == template.RuleId && rule.Scope == template.ScopeTemplate.Scope)))
        {
            return Failed(SignedPolicyFailureCode.BindingInvalid);
        }
        // These codes go into the authority query and are later compared exactly against the
        // snapshot's evidence.
        var required = RequiredCapabilities(request.Templates);
        var authority = _authority.Resolve(new RuleBindingAuthorityQuery(request.Context, request.RuntimeContext, required));
        if (authority.Status != RuleBindingAuthorityStatus.Resolved || authority.Snapshot is null)
        {
            // Only SessionInactive keeps its own code; every other unresolved status, or a null
            // snapshot, becomes TargetUnavailable.
            var code = authority.Status == RuleBindingAuthorityStatus.SessionInactive
                ? SignedPolicyFailureCode.SessionInactive : SignedPolicyFailureCode.TargetUnavailable;
            return Failed(code);
        }
        var snapshot = authority.Snapshot;
        // The snapshot must echo the request's tenant, actor, session and runtime context, or the
        // call fails with TargetUnavailable, still unaudited.
        if (!ValidAuthoritySnapshot(request, snapshot))
        {
            return Failed(SignedPolicyFailureCode.TargetUnavailable);
        }
        // Failures from here on are audited, so the rule hash, runtime hash and sorted rule ids
        // are computed first.
        var canonicalHash = NwsMarkdownCanonicalizer.Sha256Upper(request.Document.CanonicalRuleBytes.Span);
        var runtimeHash = RuntimeIdentityHash(snapshot.RuntimeContext);
        var requestedRuleIds = request.Document.Rules.Select(x => x.RuleId).Order(StringComparer.Ordinal).ToArray();
        var capabilityFailure = ValidateCapabilities(snapshot, required);
        if (capabilityFailure is { } failure)
        {
            return AuditRejected(request.Context, snapshot.ActorUserId.Value, canonicalHash, runtimeHash, requestedRuleIds, failure);
        }
        // Ordinal RuleId order makes the manifest input independent of the template order in the
        // request.
        var bindings = request.Templates.OrderBy(x => x.RuleId, StringComparer.Ordinal)
            .Select(template => BuildBinding(template, snapshot)).ToArray();
        if (bindings.Any(binding => _policyModule.ValidateBinding(binding) is not null))
        {
            return AuditRejected(request.Context, snapshot.ActorUserId.Value, canonicalHash, runtimeHash,
                requestedRuleIds, SignedPolicyFailureCode.BindingInvalid);
        }
        var manifest = _policyModule.CreateBindingManifest(bindings);
        var record = BuildAuditRecord(request.Context.OperationId.Value, snapshot.ActorUserId.Value,
            manifest.BindingManifestHash, canonicalHash, null, RuleBindingAuditResultCode.Bound,
            requestedRuleIds, runtimeHash);
        // AppendOrRead may hand back an earlier receipt for the same operation. It is accepted
        // only as Committed or Replayed with a matching operation id and fingerprint. A Conflict
        // outcome becomes OperationConflict and any other outcome becomes AuditUnavailable, with
        // the outcome passed through.
        var audit = _auditWriter.AppendOrRead(record);
        if (!ValidAuditResult(audit, record))
        {
            return Failed(audit.Outcome == RuleBindingAuditOutcome.Conflict
                ? SignedPolicyFailureCode.OperationConflict : SignedPolicyFailureCode.AuditUnavailable, audit.Outcome);
        }
        return new ResolveRuleBindingsResult(manifest, null, audit.Outcome, audit.Receipt);
    }

    /// <summary>
    /// Records a Rejected entry with no manifest hash. If the write succeeds, the caller gets the
    /// original failure plus the audit outcome and receipt; otherwise the audit failure replaces
    /// it.
    /// </summary>
    private ResolveRuleBindingsResult AuditRejected(
        RuleBindingRequestContext context,
        string actorUserId,
        string canonicalRuleHash,
        string runtimeIdentityHash,
        IReadOnlyList<string> ruleIds,
        SignedPolicyFailureCode failureCode)
    {
        var record = BuildAuditRecord(context.OperationId.Value, actorUserId, null,
            canonicalRuleHash, failureCode, RuleBindingAuditResultCode.Rejected, ruleIds, runtimeIdentityHash);
        var audit = _auditWriter.AppendOrRead(record);
        if (!ValidAuditResult(audit, record))
        {
            return Failed(audit.Outcome == RuleBindingAuditOutcome.Conflict
                ? SignedPolicyFailureCode.OperationConflict
                : SignedPolicyFailureCode.AuditUnavailable,
                audit.Outcome);
        }
        return new ResolveRuleBindingsResult(null,
            new SignedPolicyFailure(failureCode), audit.Outcome, audit.Receipt);
    }

    /// <summary>
    /// Only Admin-scope templates contribute, and a failed registry lookup adds nothing. Codes are
    /// de-duplicated and sorted ordinally, e.g. {b,a} and {a,c} give [a,b,c].
    /// </summary>
    private static IReadOnlyList<string> RequiredCapabilities(IReadOnlyList<RuleBindingTemplate> templates) =>
        templates.Where(template => template.ScopeTemplate.Scope == SignedPolicyScope.Admin)
        .SelectMany(template => AdminCapabilityRegistryV1.TryResolve(
            template.ScopeTemplate.ProductScreenId, template.ScopeTemplate.AdminAccessMode,
            template.ScopeTemplate.AdminCapabilityRegistryVersion, out var required)
            ? required : Array.Empty<string>())
        .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();

    private static SignedPolicyFailureCode? ValidateCapabilities(
        RuleBindingAuthoritySnapshot snapshot, IReadOnlyList<string> required)
    {
        var evidence = snapshot.CapabilityEvidence.ToArray();
        // Evidence must name exactly the required codes, each once. A missing, extra or repeated
        // code is denied, and with no Admin templates any evidence at all is denied.
        if (evidence.Select(x => x.CapabilityCode).Distinct(StringComparer.Ordinal).Count() != evidence.Length ||
            !evidence.Select(x => x.CapabilityCode).Order(StringComparer.Ordinal)
                .SequenceEqual(required, StringComparer.Ordinal))
        {
            return SignedPolicyFailureCode.CapabilityDenied;
        }
        foreach (var item in evidence)
        {
            // Each item must be enabled and assigned, with UTC bounds so that ValidFrom ≤
            // authority time < ValidUntil; a null ValidUntil is open-ended.
            if (!item.DefinitionEnabled || !item.AssignedToActor || item.ValidFromUtc.Offset != TimeSpan.Zero ||
                item.ValidFromUtc > snapshot.AuthorityTimeUtc || item.ValidUntilUtc is { } until &&
                (until.Offset != TimeSpan.Zero || until <= snapshot.AuthorityTimeUtc))
            {
                return SignedPolicyFailureCode.CapabilityDenied;
            }
        }
        return null;
    }

    private static ResolvedRuleBinding BuildBinding(
        RuleBindingTemplate template, RuleBindingAuthoritySnapshot snapshot)
    {
        var runtime = snapshot.RuntimeContext;
        var tenantId = snapshot.TenantId.Value;
        var screenId = runtime.ScreenId;
        var scope = template.ScopeTemplate.Scope;
        // Stays null for every non-Admin scope.
        IReadOnlySet<string>? adminCapabilitySet = null;
        if (scope == SignedPolicyScope.Admin)
        {
            // The lookup uses the template's ProductScreenId, the same key used when collecting
            // required capabilities.
            AdminCapabilityRegistryV1.TryResolve(template.ScopeTemplate.ProductScreenId,
                template.ScopeTemplate.AdminAccessMode,
                template.ScopeTemplate.AdminCapabilityRegistryVersion,
                out var required);
            adminCapabilitySet = new HashSet<string>(required, StringComparer.Ordinal);
        }
        // Each id is kept only for scopes that include it: Admin drops tenant and screen, Task
        // keeps project, major, middle and task, Document keeps project and document, and
        // UserProfile puts the actor id in both of its slots.
        return new ResolvedRuleBinding(template.RuleId, template.ScopeTemplate.ScopeRegistryVersion,
            scope, scope is SignedPolicyScope.Admin ? null : tenantId,
            scope is SignedPolicyScope.Admin ? null : screenId,
            scope is SignedPolicyScope.Project or SignedPolicyScope.BasicInfo or SignedPolicyScope.Major
                or SignedPolicyScope.Middle or SignedPolicyScope.Task or SignedPolicyScope.Document
                or SignedPolicyScope.Calendar ? runtime.ProjectId : null,
            scope == SignedPolicyScope.BasicInfo ? runtime.BasicInfoId : null,
            scope is SignedPolicyScope.Major or SignedPolicyScope.Middle or SignedPolicyScope.Task ? runtime.MajorId : null,
            scope is SignedPolicyScope.Middle or SignedPolicyScope.Task ? runtime.MiddleId : null,
            scope == SignedPolicyScope.Task ? runtime.TaskId : null,
            scope == SignedPolicyScope.Document ? runtime.DocumentId : null,
            scope == SignedPolicyScope.Calendar ? runtime.EventId : null,
            scope == SignedPolicyScope.UserProfile ? snapshot.ActorUserId.Value : null,
            scope == SignedPolicyScope.UserProfile ? snapshot.ActorUserId.Value : null,
            adminCapabilitySet, scope == SignedPolicyScope.Admin ? template.ScopeTemplate.AdminAccessMode : null,
            scope == SignedPolicyScope.Admin ? template.ScopeTemplate.AdminCapabilityRegistryVersion : null);
    }

    /// <summary>
    /// Has treats null, empty and whitespace-only values as absent.
    /// </summary>
    private static bool ValidContext(RuleBindingRequestContext context) =>
        Has(context.TenantId.Value) && Has(context.ActorUserId.Value) &&
        Has(context.SessionId.Value) && Has(context.OperationId.Value);

    private static bool ValidRuntime(RuntimeScreenContext runtime) =>
        Has(runtime.TenantId) && Has(runtime.ScreenId);

    /// <summary>
    /// Both times need a zero offset, and authority time must fall before session expiry. The
    /// runtime tenant string must equal the snapshot tenant's value, and the ACL hash must be
    /// upper-case SHA-256 hex.
    /// </summary>
    private static bool ValidAuthoritySnapshot(
        ResolveRuleBindingsRequest request, RuleBindingAuthoritySnapshot snapshot) =>
        snapshot.SessionActive && snapshot.AuthorityTimeUtc.Offset == TimeSpan.Zero &&
        snapshot.SessionExpiresAtUtc.Offset == TimeSpan.Zero &&
        snapshot.AuthorityTimeUtc < snapshot.SessionExpiresAtUtc &&
        snapshot.TenantId == request.Context.TenantId &&
        snapshot.ActorUserId == request.Context.ActorUserId &&
        snapshot.SessionId == request.Context.SessionId &&
        snapshot.RuntimeContext == request.RuntimeContext &&
        snapshot.RuntimeContext.TenantId == snapshot.TenantId.Value && Has(snapshot.SessionGeneration) &&
        NwsMarkdownCanonicalizer.IsUpperSha256(snapshot.AclSnapshotHash);

    private static RuleBindingAuditRecord BuildAuditRecord(
        string operationId,
        string actorUserId,
        string? bindingManifestHash,
        string canonicalRuleHash,
        SignedPolicyFailureCode? failureCode,
        RuleBindingAuditResultCode resultCode,
        IReadOnlyList<string> ruleIds,
        string runtimeIdentityHash)
    {
        // Ids are de-duplicated and sorted, keys are written alphabetically, and nulls are written
        // as literal null. The same inputs therefore always yield the same payload and
        // fingerprint, with the failure code written as its enum name.
        var ids = ruleIds.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        var payload = $"{{\"actorUserId\":{Quote(actorUserId)},\"bindingManifestHash\":{Qn(bindingManifestHash)}," +
                      $"\"canonicalRuleHash\":{Quote(canonicalRuleHash)},\"failureCode\":{(failureCode is null ? "null" : Quote(failureCode.ToString()!))}," +
                      $"\"operationId\":{Quote(operationId)},\"resultCode\":{Quote(resultCode.ToString())}," +
                      $"\"ruleIds\":[{string.Join(',', ids.Select(Quote))}],\"runtimeIdentityHash\":{Quote(runtimeIdentityHash)}}}";
        var fingerprint = NwsMarkdownCanonicalizer.Sha256Upper(Encoding.UTF8.GetBytes(payload));
        return new RuleBindingAuditRecord(actorUserId, bindingManifestHash, canonicalRuleHash,
            failureCode, operationId, resultCode, ids, runtimeIdentityHash, fingerprint);
    }

    /// <summary>
    /// Keys are written in fixed alphabetical order, and a null id is written as JSON null, so it
    /// hashes differently from the string "null".
    /// </summary>
    private static string RuntimeIdentityHash(RuntimeScreenContext runtime)
    {
        var payload = $"{{\"basicInfoId\":{Qn(runtime.BasicInfoId)},\"documentId\":{Qn(runtime.DocumentId)}," +
                      $"\"eventId\":{Qn(runtime.EventId)},\"majorId\":{Qn(runtime.MajorId)},\"middleId\":{Qn(runtime.MiddleId)}," +
                      $"\"projectId\":{Qn(runtime.ProjectId)},\"screenId\":{Quote(runtime.ScreenId)}," +
                      $"\"taskId\":{Qn(runtime.TaskId)},\"tenantId\":{Quote(runtime.TenantId)}}}";
        return NwsMarkdownCanonicalizer.Sha256Upper(Encoding.UTF8.GetBytes(payload));
    }

    /// <summary>
    /// The receipt must also carry an upper-case SHA-256 hash and a UTC commit time.
    /// </summary>
    private static bool ValidAuditResult(RuleBindingAuditWriteResult result, RuleBindingAuditRecord record) =>
        result.Outcome is RuleBindingAuditOutcome.Committed or RuleBindingAuditOutcome.Replayed &&
        result.Receipt is not null && result.Receipt.OperationId == record.OperationId &&
        result.Receipt.Fingerprint == record.Fingerprint &&
        NwsMarkdownCanonicalizer.IsUpperSha256(result.Receipt.ReceiptHash) &&
        result.Receipt.CommittedAtUtc.Offset == TimeSpan.Zero;

    /// <summary>
    /// Carries no manifest and no receipt; the outcome is set only after an audit write was
    /// attempted.
    /// </summary>
    private static ResolveRuleBindingsResult Failed(
        SignedPolicyFailureCode code, RuleBindingAuditOutcome? outcome = null) =>
        new(null, new SignedPolicyFailure(code), outcome, null);

    private static bool Has(string value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Produces a JSON string literal including its quotes; Qn writes null unquoted.
    /// </summary>
    private static string Quote(string value) => JsonSerializer.Serialize(value, JsonOptions);

    private static string Qn(string? value) => value is null ? "null" : Quote(value);
}
