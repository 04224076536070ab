/*
 * Keeps the inputs an authority starts from in an immutable seed record. An internal mutable state
 * object wraps that seed and tracks the live connection state, manifest, link, pending import,
 * receipt and per-operation results.
 */
using System;
using System.Collections.Generic;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.NotebookLm;

public sealed record NotebookLmAuthoritySeed(TenantId TenantId, ResourceId ProjectId, EntityVersion Version, bool Enabled, int ConfiguredLimit, IReadOnlyList<NotebookLmSourcePreviewItem> Sources);

internal sealed class NotebookLmAuthorityState
{
    public required NotebookLmAuthoritySeed Seed { get; init; }
    public long Version { get; set; }
    public NotebookLmConnectionState State { get; set; }
    public NotebookLmManifestView? Manifest { get; set; }
    public NotebookLmLinkId? LinkId { get; set; }
    public string LinkReferenceHash { get; set; } = string.Empty;
    public string? PendingImportOperationId { get; set; }
    public string? ImportReceipt { get; set; }
    /// <summary>
    /// Keys are compared ordinally, so keys differing only in letter case are separate entries.
    /// Values are typed as object, so callers must cast back to the type they stored.
    /// </summary>
    public Dictionary<string, object> OperationResults { get; } = new(StringComparer.Ordinal);
}
