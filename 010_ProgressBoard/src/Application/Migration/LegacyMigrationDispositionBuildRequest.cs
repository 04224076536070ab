/*
 * Records for building dispositions of legacy source tokens. The request bundles the token
 * inventory, the migration plan, a mapping policy version, the invoking operation id and
 * lossless-transformation witnesses. The result is either the built dispositions with an inventory
 * binding receipt, or a blocked code with a message.
 */
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;
namespace ProgressBoard.Application.Migration;
/// <summary>
/// Links a pointer under a source root to a plan entry and a transformation, recording the
/// inventory hash alongside the reconstructed source hash.
/// </summary>
public sealed record LegacyLosslessTransformationWitness(LegacySourceRootKind RootKind,string Pointer,string InventoryCanonicalHash,LegacyPlanEntryReference PlanEntryReference,string TransformationCode,string TransformationVersion,string ReconstructedSourceHash);
public sealed record LegacyMigrationDispositionBuildRequest(LegacySourceTokenInventoryReady Inventory,LegacyMigrationPlan Plan,string MappingPolicyVersion,OperationId InvocationOperationId,IReadOnlyList<LegacyLosslessTransformationWitness> Witnesses);
/// <summary>
/// Abstract base so callers pattern-match on the ready and blocked records.
/// </summary>
public abstract record LegacyMigrationDispositionBuildResult;
public sealed record LegacyMigrationDispositionBuildReady(IReadOnlyList<LegacySourceTokenDisposition> Dispositions,LegacyMigrationInventoryBoundReceipt BindingReceipt):LegacyMigrationDispositionBuildResult;
public sealed record LegacyMigrationDispositionBuildBlocked(string Code,string SafeMessage):LegacyMigrationDispositionBuildResult;
