/*
 * Turns a legacy migration inventory, plan and set of transformation witnesses into one
 * disposition per inventory token, then has an inventory binding step seal them into a ready
 * result. Build first checks every input's shape. It then requires witnesses to be unique and to
 * cover exactly the plan's entries, and checks each witness's hashes against its inventory token
 * before classifying tokens as mapped or quarantined. A failed check returns a blocked result with
 * a code and a fixed Japanese message, while a cancellation request seen at a checkpoint returns a
 * cancelled result.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using System.Security.Cryptography;
using System.Text;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyMigrationDispositionBuildCancelled(string Code, string SafeMessage) : LegacyMigrationDispositionBuildResult;

public sealed class LegacyMigrationDispositionBuilder
{
    public LegacyMigrationDispositionBuildResult Build(LegacyMigrationDispositionBuildRequest request, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return new LegacyMigrationDispositionBuildCancelled("MIGRATION_DISPOSITION_CANCELLED", "移行対応の作成を取り消しました。");
        // Null collections are rejected here, so the later ToArray and LINQ calls never run on a
        // null source.
        if (request is null || request.Inventory is null || request.Plan is null || request.Witnesses is null || !Versioned(request.MappingPolicyVersion) || !request.InvocationOperationId.IsValid || !request.Plan.OperationId.IsValid || string.IsNullOrWhiteSpace(request.Plan.MigrationRunId) || !Canonical(request.Plan.SourceManifestHash) || request.Inventory.Entries is null || request.Plan.Entries is null) return Block("MIGRATION_DISPOSITION_INPUT_INVALID");
        var entries = request.Inventory.Entries.ToArray(); var witnesses = request.Witnesses.ToArray();
        if (entries.Any(x => x is null || string.IsNullOrWhiteSpace(x.Pointer) || !Canonical(x.CanonicalValueHash) || string.IsNullOrWhiteSpace(x.RegistryVersion)) ||
            entries.GroupBy(TokenKey).Any(g => g.Count() != 1) ||
            witnesses.Any(x => x is null || x.PlanEntryReference is null || string.IsNullOrWhiteSpace(x.Pointer) || !Canonical(x.InventoryCanonicalHash) || !Canonical(x.ReconstructedSourceHash)) ||
            request.Plan.Entries.Any(x => x is null || !Canonical(x.CanonicalValueHash) || string.IsNullOrWhiteSpace(x.CollectionName) || string.IsNullOrWhiteSpace(x.LegacyKey))) return Block("MIGRATION_DISPOSITION_FORGED_INPUT");
        // A witness counts as a duplicate if it repeats another witness's token key or cites the
        // same plan entry reference, judged by that reference type's default equality.
        if (witnesses.GroupBy(TokenKey).Any(g => g.Count() != 1) || witnesses.Select(x => x.PlanEntryReference).Distinct().Count() != witnesses.Length) return Block("MIGRATION_DISPOSITION_WITNESS_DUPLICATE");
        var plan = request.Plan.Entries.Select(x => new LegacyPlanEntryReference(x.CollectionName, x.LegacyKey, x.PropertyKind, x.CanonicalValueHash)).ToArray().ToHashSet();
        // Set equality means every planned entry has a witness and no witness cites an entry
        // outside the plan; repeated plan entries collapse into one set member.
        if (!plan.SetEquals(witnesses.Select(x => x.PlanEntryReference))) return Block("MIGRATION_DISPOSITION_WITNESS_PLAN_MISMATCH");
        foreach (var witness in witnesses)
        {
            if (cancellationToken.IsCancellationRequested) return new LegacyMigrationDispositionBuildCancelled("MIGRATION_DISPOSITION_CANCELLED", "移行対応の作成を取り消しました。");
            var token = entries.SingleOrDefault(x => TokenKey(x) == TokenKey(witness));
            // A witness passes only if its reconstructed hash, its inventory hash and the matched
            // token's hash are the same string, and its cited plan value hash equals that token
            // hash too.
            if (token is null || !Versioned(witness.TransformationCode) || !Versioned(witness.TransformationVersion) || !Canonical(witness.ReconstructedSourceHash) || !Fixed(witness.ReconstructedSourceHash, witness.InventoryCanonicalHash) || !Fixed(witness.InventoryCanonicalHash, token.CanonicalValueHash) || witness.PlanEntryReference.ValueHash != token.CanonicalValueHash) return Block("MIGRATION_DISPOSITION_WITNESS_INVALID");
        }
        var dispositions = entries.Select(token =>
        {
            var witness = witnesses.SingleOrDefault(x => TokenKey(x) == TokenKey(token));
            // Tokens that no witness covers are kept as quarantined with a fixed reason rather
            // than dropped. Covered tokens record their transformation as code@version, so map/v1
            // and rev/2 give map/v1@rev/2.
            return witness is null
                ? new LegacySourceTokenDisposition(token.RootKind, token.Pointer, token.CanonicalValueHash, LegacySourceTokenDispositionKind.Quarantined, null, "legacy/unmapped-token/v1", null)
                : new LegacySourceTokenDisposition(token.RootKind, token.Pointer, token.CanonicalValueHash, LegacySourceTokenDispositionKind.Mapped, witness.PlanEntryReference, null, witness.TransformationCode + "@" + witness.TransformationVersion);
        }).ToArray();
        if (cancellationToken.IsCancellationRequested) return new LegacyMigrationDispositionBuildCancelled("MIGRATION_DISPOSITION_CANCELLED", "移行対応の作成を取り消しました。");
        var binding = new LegacyMigrationInventoryBinding().Bind(new LegacyMigrationInventoryBindingRequest(request.Inventory, request.Plan, request.Plan.MigrationRunId, request.Plan.OperationId, request.InvocationOperationId, dispositions), cancellationToken);
        // Only a bound receipt lets the build continue; a cancelled binding becomes a cancelled
        // build, and any other outcome becomes a blocked build.
        if (binding is not LegacyMigrationInventoryBoundReceipt bound) return binding is LegacyMigrationInventoryBindingCancelled ? new LegacyMigrationDispositionBuildCancelled("MIGRATION_DISPOSITION_CANCELLED", "移行対応の作成を取り消しました。") : Block("MIGRATION_DISPOSITION_BINDING_FAILED");
        return new LegacyMigrationDispositionBuildReady(Array.AsReadOnly(dispositions), bound);
    }
    /// <summary>
    /// Fields are joined with the U+001F unit separator, so kind 1, pointer /a and hash H form one
    /// key string. The witness overload uses its inventory hash, so both sides compare on the same
    /// key.
    /// </summary>
    private static string TokenKey(LegacySourceTokenEntry x) => $"{(int)x.RootKind}\u001F{x.Pointer}\u001F{x.CanonicalValueHash}";
    private static string TokenKey(LegacyLosslessTransformationWitness x) => $"{(int)x.RootKind}\u001F{x.Pointer}\u001F{x.InventoryCanonicalHash}";
    /// <summary>
    /// At least one slash and no empty segment are required: map/v1 passes, while map//v1 and /v1
    /// fail.
    /// </summary>
    private static bool Versioned(string? x) => !string.IsNullOrWhiteSpace(x) && x.Contains('/', StringComparison.Ordinal) && x.Split('/').All(p => p.Length > 0);
    /// <summary>
    /// Exactly 64 characters, each a digit or an uppercase A to F; lowercase hex fails.
    /// </summary>
    private static bool Canonical(string? x) => x?.Length == 64 && x.All(c => c is (>= '0' and <= '9') or (>= 'A' and <= 'F'));
    /// <summary>
    /// Equal-length strings go through FixedTimeEquals, so the comparison time does not depend on
    /// where the strings differ.
    /// </summary>
    private static bool Fixed(string? a, string? b) => a is not null && b is not null && a.Length == b.Length && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));
    private static LegacyMigrationDispositionBuildBlocked Block(string code) => new(code, "移行元項目の損失なし対応を作成できません。");
}

public sealed record LegacyMigrationDryRunAccessDenied(string Code, string SafeMessage) : LegacyMigrationDryRunResult;
public sealed record LegacyMigrationDryRunAuditConflict(string Code, string SafeMessage) : LegacyMigrationDryRunResult;
public sealed record LegacyMigrationDryRunAuthorizedRequest(byte[] BoardDataJson, byte[] ProgressStepSettingsJson, ActiveSession Session, ResourceKey ProjectScope, OperationId OperationId);
