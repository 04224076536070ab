/*
 * Previews and applies the canonical PM master seed for a tenant against a stored authority
 * document. Preview builds the canonical seed, validates it, and plans which reserved seed
 * definitions are missing or conflicting. It then hashes that outcome together with the authority
 * version, so a later apply can prove it saw the same state. Apply checks permission and request
 * shape, then inside a store transaction replays a matching earlier operation, rejects stale or
 * changed previews, appends missing definitions, bumps the version and records seed, palette and
 * operation receipts. Only the final success branch returns a mutation flagged to commit; every
 * other branch goes through NoCommit.
 */
using System.Security.Cryptography;
using System.Text;
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Master;
using ProgressBoard.Infrastructure.Master;

namespace ProgressBoard.Application.Master;

public sealed class PmMasterSeedApplicationService : IPmMasterSeedApplicationService
{
    private readonly IPmMasterAuthorityStore store;
    private readonly ICapabilityAuthorizer authorizer;

    public PmMasterSeedApplicationService(IPmMasterAuthorityStore store, ICapabilityAuthorizer authorizer) { this.store = store; this.authorizer = authorizer; }

    /// <summary>
    /// Reads the document outside any transaction, so the returned version and preview hash
    /// describe the state at read time only.
    /// </summary>
    public Task<ServiceResult<PmMasterSeedPreviewView>> PreviewAsync(PmMasterSeedPreviewRequest request, CancellationToken cancellationToken)
    {
        if (!Authorized(request.Context, false))
            return Task.FromResult<ServiceResult<PmMasterSeedPreviewView>>(new ServiceValidationFailed<PmMasterSeedPreviewView>(new ServiceFailure("PermissionDenied", "PM masterを確認する権限がありません。")));
        var document = store.Read();
        return Task.FromResult<ServiceResult<PmMasterSeedPreviewView>>(new ServiceSucceeded<PmMasterSeedPreviewView>(BuildPreview(document, request.Context.Session.Tenant, request.SeedSetVersion, request.ExpectedSeedManifestHash, request.ExpectedPaletteContentHash, request.ExpectedSeedBundleHash), new EntityVersion(document.AuthorityVersion)));
    }

    public Task<ServiceResult<PmMasterSeedApplyResult>> ApplyAsync(PmMasterSeedApplyRequest request, CancellationToken cancellationToken)
    {
        if (!Authorized(request.Context, true))
            return Task.FromResult<ServiceResult<PmMasterSeedApplyResult>>(new ServiceValidationFailed<PmMasterSeedApplyResult>(new ServiceFailure("PermissionDenied", "PM masterを更新する権限がありません。")));
        // Malformed requests are rejected before the store is touched.
        if (PmMasterUiContractGuard.ValidateApply(request) != PmMasterUiFailureCode.None)
            return Task.FromResult<ServiceResult<PmMasterSeedApplyResult>>(new ServiceValidationFailed<PmMasterSeedApplyResult>(new ServiceFailure("InvalidRequest", "preview、理由、操作IDを確認してください。")));
        // The lambda's AuthorityMutation decides whether the store commits. IO and access errors
        // from the store become AuthorityUnavailable.
        try { return Task.FromResult(store.Transact<ServiceResult<PmMasterSeedApplyResult>>(doc =>
        {
            // Idempotency key is command code, operation id, tenant and actor together. More than
            // one match makes SingleOrDefault throw InvalidOperationException, which the catch
            // filter below does not handle.
            var prior = doc.OperationReceipts.SingleOrDefault(x => x.CommandCode == "ApplyPmMasterSeed" && x.OperationId == request.OperationId.Value && x.TenantId == request.Context.Session.Tenant.Value && x.ActorUserId == request.Context.Session.User.Value);
            var fingerprint = SeedFingerprint(request);
            if (prior is not null)
            {
                // A replay with the same fingerprint returns the stored count and version without
                // committing. The existing count is derived from the current total, e.g. 12
                // definitions now with 5 added earlier reports 7.
                return prior.RequestFingerprint == fingerprint
                    ? NoCommit(new ServiceSucceeded<PmMasterSeedApplyResult>(new PmMasterSeedApplyResult(prior.AddedSeedCount, doc.Definitions.Count - prior.AddedSeedCount, new EntityVersion(prior.ResultVersion), request.OperationId), new EntityVersion(prior.ResultVersion)), doc)
                    : NoCommit(new ServiceConflict<PmMasterSeedApplyResult>(new ServiceFailure("OperationConflict", "同じ操作IDの内容が異なります。"), new EntityVersion(doc.AuthorityVersion)), doc);
            }
            // Optimistic concurrency check: a preview taken at version 3 fails with StalePreview
            // once the document is at version 4.
            if (doc.AuthorityVersion != request.SourceVersion.Value) return NoCommit(new ServiceConflict<PmMasterSeedApplyResult>(new ServiceFailure("StalePreview", "masterが更新されています。再previewしてください。"), new EntityVersion(doc.AuthorityVersion)), doc);
            // Rebuilds the preview from the transactional document. Its hash covers the version
            // and missing codes, so any change since preview alters it. CanApply is false when
            // nothing is missing, so an apply with no missing definitions fails here.
            var current = BuildPreview(doc, request.Context.Session.Tenant, request.SeedSetVersion, request.ExpectedSeedManifestHash, request.ExpectedPaletteContentHash, request.ExpectedSeedBundleHash);
            if (current.PreviewHash != request.PreviewHash || !current.CanApply) return NoCommit(new ServiceValidationFailed<PmMasterSeedApplyResult>(new ServiceFailure("PreviewInvalid", "seed previewが一致しないか適用できません。")), doc);
            // The seed is recreated and revalidated rather than trusted from the earlier preview.
            var seed = PmMasterSeedManifestV2.CreateCanonical(request.Context.Session.Tenant);
            if (!new PmMasterSeedValidator().Validate(seed).IsValid)
                return NoCommit(new ServiceValidationFailed<PmMasterSeedApplyResult>(new ServiceFailure("InvalidManifest", "seed manifestを検証できません。")), doc);
            // Every existing identity is stamped with the same document version, not a
            // per-definition version.
            var plan = PmMasterSeedPlanner.Preview(seed, doc.Definitions.Select(x => new ExistingPmMasterSeedIdentity(x.ReservedSeedCode, x.StableMasterId, x.IsActive, x.DisplayName, new EntityVersion(doc.AuthorityVersion))));
            if (plan.Conflicts.Count > 0)
                return NoCommit(new ServiceValidationFailed<PmMasterSeedApplyResult>(new ServiceFailure("SeedIdentityConflict", "reserved seed identityが一致しません。")), doc);
            // All missing definitions are appended, and the version increments exactly once,
            // however many were added.
            doc.Definitions.AddRange(plan.Missing);
            doc.AuthorityVersion++;
            // Previous receipts are looked up before the new ones are added, so each new receipt
            // links to the tenant's last receipt. The link is null on the first apply.
            var priorSeed = doc.SeedActivationReceipts.LastOrDefault(x => x.TenantId == request.Context.Session.Tenant.Value);
            var priorPalette = doc.PaletteActivationReceipts.LastOrDefault(x => x.TenantId == request.Context.Session.Tenant.Value);
            // Both activation receipts carry the post-increment version and the operation id that
            // produced them.
            doc.SeedActivationReceipts.Add(new PmMasterSeedActivationReceipt(Guid.NewGuid(), request.Context.Session.Tenant.Value, seed.SeedSetVersion, seed.SeedManifestHash, 1, seed.PaletteContentHash, seed.SeedBundleHash, "PM-MASTER-SEED-VALIDATOR/2", DateTimeOffset.UtcNow, priorSeed?.ReceiptId, new EntityVersion(doc.AuthorityVersion), request.OperationId));
            doc.PaletteActivationReceipts.Add(new PmColorPaletteActivationReceipt(Guid.NewGuid(), request.Context.Session.Tenant.Value, 1, seed.PaletteContentHash, "PM-COLOR-PALETTE-VALIDATOR/1", DateTimeOffset.UtcNow, priorPalette?.ReceiptId, new EntityVersion(doc.AuthorityVersion), request.OperationId));
            // Stored for replay detection on later calls with the same operation id.
            doc.OperationReceipts.Add(new() { TenantId = request.Context.Session.Tenant.Value, ActorUserId = request.Context.Session.User.Value, OperationId = request.OperationId.Value, CommandCode = "ApplyPmMasterSeed", RequestFingerprint = fingerprint, AddedSeedCount = plan.Missing.Count, ResultVersion = doc.AuthorityVersion });
            // The existing count is the total after the append minus the added count.
            var result = new PmMasterSeedApplyResult(plan.Missing.Count, doc.Definitions.Count - plan.Missing.Count, new EntityVersion(doc.AuthorityVersion), request.OperationId);
            return new AuthorityMutation<ServiceResult<PmMasterSeedApplyResult>>(true, doc, new ServiceSucceeded<PmMasterSeedApplyResult>(result, new EntityVersion(doc.AuthorityVersion)));
        })); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return Task.FromResult<ServiceResult<PmMasterSeedApplyResult>>(new ServiceAuthorityUnavailable<PmMasterSeedApplyResult>(new ServiceFailure("AuthorityUnavailable", "PM masterを保存できませんでした。"))); }
    }

    /// <summary>
    /// Builds the view used by both preview and apply. CanApply requires no failure codes and at
    /// least one missing definition.
    /// </summary>
    private PmMasterSeedPreviewView BuildPreview(PmMasterAuthorityDocument document, TenantId tenantId, string version, string expectedSeedHash, string expectedPaletteHash, string expectedBundleHash)
    {
        var seed = PmMasterSeedManifestV2.CreateCanonical(tenantId);
        var validation = new PmMasterSeedValidator().Validate(seed);
        var plan = PmMasterSeedPlanner.Preview(seed, document.Definitions.Select(x => new ExistingPmMasterSeedIdentity(x.ReservedSeedCode, x.StableMasterId, x.IsActive, x.DisplayName, new EntityVersion(document.AuthorityVersion))));
        var failures = new List<PmMasterUiFailureCode>();
        if (!validation.IsValid) failures.Add(PmMasterUiFailureCode.UnknownPayload);
        // Any mismatch among the four caller-supplied expected values adds a single
        // ContentHashMismatch.
        if (version != seed.SeedSetVersion || expectedSeedHash != seed.SeedManifestHash || expectedPaletteHash != seed.PaletteContentHash || expectedBundleHash != seed.SeedBundleHash) failures.Add(PmMasterUiFailureCode.ContentHashMismatch);
        if (plan.Conflicts.Count > 0) failures.Add(PmMasterUiFailureCode.SeedIdentityConflict);
        // The preview hash binds the authority version, the three seed hashes and the comma-joined
        // missing seed codes in planner order.
        var preview = Hash($"seed|{document.AuthorityVersion}|{seed.SeedManifestHash}|{seed.PaletteContentHash}|{seed.SeedBundleHash}|{string.Join(',', plan.Missing.Select(x => x.ReservedSeedCode))}");
        return new PmMasterSeedPreviewView(seed.SeedSetVersion, seed.SeedManifestHash, seed.PaletteContentHash, seed.SeedBundleHash, plan.Missing.Count, document.Definitions.Count, plan.Disabled.Count, plan.Conflicts.Count, plan.Missing.Select(x => x.ReservedSeedCode).ToArray(), failures, new PreviewHash(preview), new EntityVersion(document.AuthorityVersion), failures.Count == 0 && plan.Missing.Count > 0);
    }

    /// <summary>
    /// Short-circuits: the context must be non-null, SessionGate.Precheck must return null, and the
    /// authorizer must allow the capability.
    /// </summary>
    private bool Authorized(QueryContext? context, bool write) { return context is not null && SessionGate.Precheck(context.Session, context.Screen.Scope, context.RequiredCapabilityCode) is null && authorizer.Authorize(context.Session, context.Screen.Scope, context.RequiredCapabilityCode).Allowed; }
    private bool Authorized(CommandContext? context, bool write) { return context is not null && SessionGate.Precheck(context.Session, context.Screen.Scope, context.RequiredCapabilityCode) is null && authorizer.Authorize(context.Session, context.Screen.Scope, context.RequiredCapabilityCode).Allowed; }
    /// <summary>
    /// The operation id is not part of the fingerprint, since it is already the lookup key. The
    /// reason is trimmed, so reasons differing only in surrounding whitespace produce the same
    /// fingerprint.
    /// </summary>
    private static string SeedFingerprint(PmMasterSeedApplyRequest r) => Hash($"{r.Context.Session.Tenant.Value:D}|{r.Context.Session.User.Value:D}|{r.SeedSetVersion}|{r.ExpectedSeedManifestHash}|{r.ExpectedPaletteContentHash}|{r.ExpectedSeedBundleHash}|{r.PreviewHash.Value}|{r.SourceVersion.Value}|{r.Reason.Trim()}");
    /// <summary>
    /// Uppercase hex of SHA-256 over UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Returns the document with the commit flag false, so the store discards any changes.
    /// </summary>
    private static AuthorityMutation<ServiceResult<T>> NoCommit<T>(ServiceResult<T> result, PmMasterAuthorityDocument doc) => new(false, doc, result);
}
