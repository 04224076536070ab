/*
 * Holds the data for previewing and applying a master seed set; both requests name a seed set
 * version and three expected hashes.
 */
using System.Collections.Generic;
using ProgressBoard.Application.Common;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Master;

public sealed record PmMasterSeedPreviewRequest(
    QueryContext Context,
    string SeedSetVersion,
    string ExpectedSeedManifestHash,
    string ExpectedPaletteContentHash,
    string ExpectedSeedBundleHash);

/// <summary>
/// Counts, missing codes and failures describe the preview; PreviewHash and SourceVersion have the
/// same types the apply request takes.
/// </summary>
public sealed record PmMasterSeedPreviewView(
    string SeedSetVersion,
    string SeedManifestHash,
    string PaletteContentHash,
    string SeedBundleHash,
    int MissingCount,
    int ExistingCount,
    int DisabledCount,
    int ConflictCount,
    IReadOnlyList<string> MissingReservedSeedCodes,
    IReadOnlyList<PmMasterUiFailureCode> ValidationFailures,
    PreviewHash PreviewHash,
    EntityVersion SourceVersion,
    bool CanApply);

/// <summary>
/// Adds a Reason and OperationId to the preview request's fields.
/// </summary>
public sealed record PmMasterSeedApplyRequest(
    CommandContext Context,
    string SeedSetVersion,
    string ExpectedSeedManifestHash,
    string ExpectedPaletteContentHash,
    string ExpectedSeedBundleHash,
    PreviewHash PreviewHash,
    EntityVersion SourceVersion,
    string Reason,
    OperationId OperationId);
