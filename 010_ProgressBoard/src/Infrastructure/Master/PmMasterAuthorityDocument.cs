/*
 * Defines one mutable document that holds master definitions, seed and palette activation
 * receipts, project hierarchies, operation receipts, color audit and legacy snapshot history, and
 * user color preferences, all as settable properties. Projects nest majors, which nest middles,
 * and each project carries its own folder creation outbox. Every list and string property starts
 * non-null, so a newly built object can be appended to or read without null checks, while color
 * snapshots are left at their type's default. AuthorityMutation pairs a document with a result and
 * a commit flag.
 */
using ProgressBoard.Domain.Master;

namespace ProgressBoard.Infrastructure.Master;

public sealed class PmMasterAuthorityDocument
{
    /// <summary>
    /// A new document starts with the v2 schema string; any other value assigned later is kept as
    /// is.
    /// </summary>
    public string SchemaVersion { get; set; } = "pm-master-authority/v2";
    /// <summary>
    /// Starts at zero on a new document and is tracked apart from each project's own EntityVersion.
    /// </summary>
    public long AuthorityVersion { get; set; }
    public List<PmMasterSeedRecordV2> Definitions { get; set; } = new();
    public List<PmMasterSeedActivationReceipt> SeedActivationReceipts { get; set; } = new();
    public List<PmColorPaletteActivationReceipt> PaletteActivationReceipts { get; set; } = new();
    public List<StoredProjectHierarchy> Projects { get; set; } = new();
    public List<StoredOperationReceipt> OperationReceipts { get; set; } = new();
    public List<StoredMasterColorAuditEvent> ColorAuditEvents { get; set; } = new();
    public List<StoredLegacyProjectColorSnapshot> LegacyColorSnapshotHistory { get; set; } = new();
    public List<UserStructureColorPreference> UserColorPreferences { get; set; } = new();
    public List<UserStructureColorPreferenceEvent> UserColorPreferenceEvents { get; set; } = new();
}

public sealed class StoredProjectHierarchy
{
    public Guid TenantId { get; set; }
    public Guid ProjectId { get; set; }
    public string SeedSetVersion { get; set; } = "";
    public string SeedContentHash { get; set; } = "";
    /// <summary>
    /// A per-project counter, so a project's version can differ from the document-wide
    /// AuthorityVersion.
    /// </summary>
    public long EntityVersion { get; set; }
    public List<StoredMajor> Majors { get; set; } = new();
    /// <summary>
    /// Queued folder creations live inside the project they belong to, and each entry keeps a
    /// Completed flag rather than a separate status list.
    /// </summary>
    public List<FolderCreationOutboxItem> FolderOutbox { get; set; } = new();
}

public sealed class StoredMajor
{
    public Guid MajorId { get; set; }
    public string ReservedSeedCode { get; set; } = "";
    public Guid ResponsibleUserId { get; set; }
    public bool IsArchived { get; set; }
    public ProjectColorSnapshot ColorSnapshot { get; set; }
    public List<StoredMiddle> Middles { get; set; } = new();
}

public sealed class StoredMiddle
{
    public Guid MiddleId { get; set; }
    public string ReservedSeedCode { get; set; } = "";
    public Guid ResponsibleUserId { get; set; }
    public bool IsArchived { get; set; }
    public ProjectColorSnapshot ColorSnapshot { get; set; }
}

public sealed class StoredMasterColorAuditEvent
{
    public Guid AuditId { get; set; }
    public Guid TenantId { get; set; }
    public Guid ProjectId { get; set; }
    public Guid ResourceId { get; set; }
    public Guid ActorUserId { get; set; }
    public DateTimeOffset AtUtc { get; set; }
    /// <summary>
    /// Before and after values are stored as hashes in pairs, both for the resource here and for
    /// the palette content below.
    /// </summary>
    public string BeforeHash { get; set; } = "";
    public string AfterHash { get; set; } = "";
    public string PaletteToken { get; set; } = "";
    public string PaletteVersion { get; set; } = "";
    public string BeforePaletteContentHash { get; set; } = "";
    public string AfterPaletteContentHash { get; set; } = "";
    public string LegacySnapshotInventoryHash { get; set; } = "";
    public string Reason { get; set; } = "";
    public string OperationId { get; set; } = "";
}

public sealed class StoredLegacyProjectColorSnapshot
{
    public Guid HistoryId { get; set; }
    public Guid TenantId { get; set; }
    public Guid ProjectId { get; set; }
    public Guid ResourceId { get; set; }
    public ProjectColorSnapshot Snapshot { get; set; }
    public string LegacySnapshotInventoryHash { get; set; } = "";
    public Guid ActorUserId { get; set; }
    public DateTimeOffset MigratedAtUtc { get; set; }
    public string Reason { get; set; } = "";
    public string OperationId { get; set; } = "";
}

public sealed class FolderCreationOutboxItem
{
    public Guid OutboxId { get; set; }
    public string ResourceType { get; set; } = "";
    public Guid ResourceId { get; set; }
    public string DisplayNameSnapshot { get; set; } = "";
    public bool Completed { get; set; }
    public string OperationId { get; set; } = "";
}

public sealed class StoredOperationReceipt
{
    public Guid TenantId { get; set; }
    public Guid ActorUserId { get; set; }
    public string OperationId { get; set; } = "";
    public string CommandCode { get; set; } = "";
    public string RequestFingerprint { get; set; } = "";
    /// <summary>
    /// Nullable, so a receipt can record an operation that yields no preference id.
    /// </summary>
    public Guid? ResultPreferenceId { get; set; }
    public int AddedMajorCount { get; set; }
    public int AddedMiddleCount { get; set; }
    public int AddedSeedCount { get; set; }
    public int UpdatedColorCount { get; set; }
    public long ResultVersion { get; set; }
    public long ResultProjectVersion { get; set; }
}

/// <summary>
/// As a positional record it deconstructs into its three values and compares by value, with
/// Document compared by reference because the class defines no equality of its own.
/// </summary>
public sealed record AuthorityMutation<T>(bool ShouldCommit, PmMasterAuthorityDocument Document, T Result);
