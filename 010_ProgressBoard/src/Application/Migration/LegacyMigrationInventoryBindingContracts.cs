/*
 * Declares the request, per-token disposition and result records that Bind reads and returns;
 * every result derives from one abstract record.
 */
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// One disposition per inventory token, matched on RootKind, Pointer and CanonicalValueHash; Kind
/// decides which optional fields Bind requires or forbids.
/// </summary>
public sealed record LegacySourceTokenDisposition(
    LegacySourceRootKind RootKind,
    string Pointer,
    string CanonicalValueHash,
    LegacySourceTokenDispositionKind Kind,
    LegacyPlanEntryReference? PlanReference,
    string ReasonCode,
    string ConversionWitnessVersion);

/// <summary>
/// Dispositions must cover the inventory tokens one to one.
/// </summary>
public sealed record LegacyMigrationInventoryBindingRequest(
    LegacySourceTokenInventoryReady Inventory,
    LegacyMigrationPlan Plan,
    string MigrationRunId,
    OperationId PlanOperationId,
    OperationId InvocationOperationId,
    IReadOnlyList<LegacySourceTokenDisposition> Dispositions);

public abstract record LegacyMigrationInventoryBindingResult;

/// <summary>
/// BindingFingerprint is the uppercase hex SHA-256 that Bind computes over the ordered dispositions
/// and ids.
/// </summary>
public sealed record LegacyMigrationInventoryBoundReceipt(
    string RegistryVersion,
    string InventoryManifestHash,
    string MigrationRunId,
    OperationId PlanOperationId,
    OperationId InvocationOperationId,
    int TotalCount,
    int MappedCount,
    int ExplicitlyExcludedCount,
    int QuarantinedCount,
    int UnknownCount,
    string BindingFingerprint) : LegacyMigrationInventoryBindingResult;

public sealed record LegacyMigrationInventoryBindingConflict(
    string Code,
    string SafeMessage) : LegacyMigrationInventoryBindingResult;
