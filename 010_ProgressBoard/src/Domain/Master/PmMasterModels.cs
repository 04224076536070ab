/*
 * Immutable receipt records for activating a PM master seed set or a color palette, plus an
 * exception that carries a legacy master's seed set version.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Master;

/// <summary>
/// PreviousReceiptId is nullable, so a receipt may have no predecessor; the palette version and
/// hash fields match those on the palette receipt.
/// </summary>
public sealed record PmMasterSeedActivationReceipt(Guid ReceiptId, Guid TenantId, string SeedSetVersion, string SeedManifestHash, int PaletteVersion, string PaletteContentHash, string SeedBundleHash, string ValidatorVersion, DateTimeOffset ValidatedAtUtc, Guid? PreviousReceiptId, EntityVersion EntityVersion, OperationId OperationId);
public sealed record PmColorPaletteActivationReceipt(Guid ReceiptId, Guid TenantId, int PaletteVersion, string PaletteContentHash, string ValidatorVersion, DateTimeOffset ValidatedAtUtc, Guid? PreviousReceiptId, EntityVersion EntityVersion, OperationId OperationId);
/// <summary>
/// The message is fixed text; only DetectedSeedSetVersion, copied from the constructor argument,
/// differs between instances.
/// </summary>
public sealed class PmMasterLegacyInventoryRequiredException(string detectedSeedSetVersion) : Exception("旧PM masterはtyped identity inventoryの確認が必要です。自動変換しません。") { public string DetectedSeedSetVersion { get; } = detectedSeedSetVersion; }
