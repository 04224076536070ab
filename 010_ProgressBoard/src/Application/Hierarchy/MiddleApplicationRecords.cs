/*
 * Three immutable sealed records carry data across the hierarchy application layer: a receipt
 * about a parent major's state and the caller's rights on it, a receipt about a published middle
 * master definition, and a request to create a middle. The request embeds the master receipt and
 * holds two expected versions of the same types as the parent receipt's MajorVersion and
 * MiddleCountVersion. Each record is written as an explicit constructor, init-only properties and
 * a matching Deconstruct, so it behaves like a positional record. None of them validates its
 * input.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// As a record, equality compares all eleven properties by value, so two receipts that differ only
/// in ExpiresAtUtc or Fingerprint are unequal. The type only stores ExpiresAtUtc and never compares
/// it to the clock.
/// </summary>
public sealed record MiddleParentAuthorityReceipt
{
    /// <summary>
    /// Each argument is assigned unchanged, so a negative ActiveMiddleCount, a null Fingerprint or
    /// IsActive false with CanWrite true are all accepted here.
    /// </summary>
    public MiddleParentAuthorityReceipt(
        TenantId TenantId,
        ResourceId ProjectId,
        ResourceId MajorId,
        EntityVersion MajorVersion,
        int ActiveMiddleCount,
        EntityVersion MiddleCountVersion,
        string Fingerprint,
        bool IsActive,
        bool CanRead,
        bool CanWrite,
        DateTimeOffset ExpiresAtUtc)
    {
        this.TenantId = TenantId;
        this.ProjectId = ProjectId;
        this.MajorId = MajorId;
        this.MajorVersion = MajorVersion;
        this.ActiveMiddleCount = ActiveMiddleCount;
        this.MiddleCountVersion = MiddleCountVersion;
        this.Fingerprint = Fingerprint;
        this.IsActive = IsActive;
        this.CanRead = CanRead;
        this.CanWrite = CanWrite;
        this.ExpiresAtUtc = ExpiresAtUtc;
    }
    public TenantId TenantId { get; init; }
    public ResourceId ProjectId { get; init; }
    public ResourceId MajorId { get; init; }
    public EntityVersion MajorVersion { get; init; }
    public int ActiveMiddleCount { get; init; }
    public EntityVersion MiddleCountVersion { get; init; }
    public string Fingerprint { get; init; }
    public bool IsActive { get; init; }
    public bool CanRead { get; init; }
    public bool CanWrite { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order. Several neighbours share a type:
    /// ProjectId and MajorId, MajorVersion and MiddleCountVersion, and the three bools IsActive,
    /// CanRead and CanWrite. Reordering one list without the other still compiles, but it silently
    /// swaps those values in positional deconstruction.
    /// </summary>
    public void Deconstruct(
        out TenantId TenantId,
        out ResourceId ProjectId,
        out ResourceId MajorId,
        out EntityVersion MajorVersion,
        out int ActiveMiddleCount,
        out EntityVersion MiddleCountVersion,
        out string Fingerprint,
        out bool IsActive,
        out bool CanRead,
        out bool CanWrite,
        out DateTimeOffset ExpiresAtUtc)
    {
        TenantId = this.TenantId;
        ProjectId = this.ProjectId;
        MajorId = this.MajorId;
        MajorVersion = this.MajorVersion;
        ActiveMiddleCount = this.ActiveMiddleCount;
        MiddleCountVersion = this.MiddleCountVersion;
        Fingerprint = this.Fingerprint;
        IsActive = this.IsActive;
        CanRead = this.CanRead;
        CanWrite = this.CanWrite;
        ExpiresAtUtc = this.ExpiresAtUtc;
    }
}

/// <summary>
/// IsPublished and IsEnabled are stored independently, so this type allows either flag to be false.
/// PaletteVersion is a plain string, unlike MasterVersion, which is an EntityVersion.
/// </summary>
public sealed record PublishedMiddleMasterReceipt
{
    public PublishedMiddleMasterReceipt(
        TenantId TenantId,
        ResourceId MasterDefinitionId,
        EntityVersion MasterVersion,
        string Fingerprint,
        bool IsPublished,
        bool IsEnabled,
        string DefaultPaletteToken,
        string PaletteVersion,
        DateTimeOffset ExpiresAtUtc)
    {
        this.TenantId = TenantId;
        this.MasterDefinitionId = MasterDefinitionId;
        this.MasterVersion = MasterVersion;
        this.Fingerprint = Fingerprint;
        this.IsPublished = IsPublished;
        this.IsEnabled = IsEnabled;
        this.DefaultPaletteToken = DefaultPaletteToken;
        this.PaletteVersion = PaletteVersion;
        this.ExpiresAtUtc = ExpiresAtUtc;
    }
    public TenantId TenantId { get; init; }
    public ResourceId MasterDefinitionId { get; init; }
    public EntityVersion MasterVersion { get; init; }
    public string Fingerprint { get; init; }
    public bool IsPublished { get; init; }
    public bool IsEnabled { get; init; }
    public string DefaultPaletteToken { get; init; }
    public string PaletteVersion { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>
    /// Fingerprint, DefaultPaletteToken and PaletteVersion are all strings, and the last two are
    /// adjacent. Keep this order identical to the constructor's, or positional deconstruction will
    /// swap them without any compile error.
    /// </summary>
    public void Deconstruct(
        out TenantId TenantId,
        out ResourceId MasterDefinitionId,
        out EntityVersion MasterVersion,
        out string Fingerprint,
        out bool IsPublished,
        out bool IsEnabled,
        out string DefaultPaletteToken,
        out string PaletteVersion,
        out DateTimeOffset ExpiresAtUtc)
    {
        TenantId = this.TenantId;
        MasterDefinitionId = this.MasterDefinitionId;
        MasterVersion = this.MasterVersion;
        Fingerprint = this.Fingerprint;
        IsPublished = this.IsPublished;
        IsEnabled = this.IsEnabled;
        DefaultPaletteToken = this.DefaultPaletteToken;
        PaletteVersion = this.PaletteVersion;
        ExpiresAtUtc = this.ExpiresAtUtc;
    }
}

/// <summary>
/// Because SelectedMaster is itself a record, comparing two requests compares the nested master
/// receipt by value, including its expiry and fingerprint.
/// </summary>
public sealed record CreateMiddleRequest
{
    public CreateMiddleRequest(
        ActiveSession Session,
        ResourceKey ProjectScope,
        OperationId OperationId,
        string Name,
        ResourceId MajorId,
        PublishedMiddleMasterReceipt SelectedMaster,
        EntityVersion ExpectedMajorVersion,
        EntityVersion ExpectedMiddleCountVersion)
    {
        this.Session = Session;
        this.ProjectScope = ProjectScope;
        this.OperationId = OperationId;
        this.Name = Name;
        this.MajorId = MajorId;
        this.SelectedMaster = SelectedMaster;
        this.ExpectedMajorVersion = ExpectedMajorVersion;
        this.ExpectedMiddleCountVersion = ExpectedMiddleCountVersion;
    }
    public ActiveSession Session { get; init; }
    public ResourceKey ProjectScope { get; init; }
    public OperationId OperationId { get; init; }
    public string Name { get; init; }
    public ResourceId MajorId { get; init; }
    /// <summary>
    /// The receipt is a reference type and is not copied. Its properties are init-only, so after
    /// construction it can change only through a with expression, and that produces a new instance.
    /// </summary>
    public PublishedMiddleMasterReceipt SelectedMaster { get; init; }
    public EntityVersion ExpectedMajorVersion { get; init; }
    public EntityVersion ExpectedMiddleCountVersion { get; init; }

    /// <summary>
    /// ExpectedMajorVersion and ExpectedMiddleCountVersion are both EntityVersion and sit next to
    /// each other. Swapping them here or in the constructor would go unnoticed by the compiler.
    /// </summary>
    public void Deconstruct(
        out ActiveSession Session,
        out ResourceKey ProjectScope,
        out OperationId OperationId,
        out string Name,
        out ResourceId MajorId,
        out PublishedMiddleMasterReceipt SelectedMaster,
        out EntityVersion ExpectedMajorVersion,
        out EntityVersion ExpectedMiddleCountVersion)
    {
        Session = this.Session;
        ProjectScope = this.ProjectScope;
        OperationId = this.OperationId;
        Name = this.Name;
        MajorId = this.MajorId;
        SelectedMaster = this.SelectedMaster;
        ExpectedMajorVersion = this.ExpectedMajorVersion;
        ExpectedMiddleCountVersion = this.ExpectedMiddleCountVersion;
    }
}
