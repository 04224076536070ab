/*
 * Defines two immutable records for a user's chosen Structure/Field color. The first is a
 * preference keyed by tenant, user, optional project, scope and target, and the second is an event
 * recording one change to such a preference. The preference stores its palette as a token, a
 * version and a content hash, along with a creation time and an optional end time and ending user.
 * The event points back through PreferenceId and holds optional before and after copies of those
 * three palette values, next to the acting user, operation and time. Both are records, so
 * instances compare by value and are changed through `with` copies instead of mutation.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Master;

/// <summary>
/// 사용자 선호 Structure/Field 색상.
/// </summary>
public sealed record UserStructureColorPreference
{
    /// <summary>
    /// Takes every value in the same order that Deconstruct hands them back. Callers may omit the
    /// last three; they then get the default PaletteContentHash and null EndedAtUtc and EndedBy.
    /// </summary>
    public UserStructureColorPreference(
        Guid PreferenceId,
        TenantId TenantId,
        UserId UserId,
        ResourceId? ProjectId,
        StructureColorPreferenceScope Scope,
        StructureColorTargetKind TargetKind,
        Guid TargetId,
        string PaletteToken,
        string PaletteVersion,
        EntityVersion EntityVersion,
        DateTimeOffset CreatedAtUtc,
        string PaletteContentHash = "",
        DateTimeOffset? EndedAtUtc = null,
        UserId? EndedBy = null)
    {
        this.PreferenceId = PreferenceId;
        this.TenantId = TenantId;
        this.UserId = UserId;
        this.ProjectId = ProjectId;
        this.Scope = Scope;
        this.TargetKind = TargetKind;
        this.TargetId = TargetId;
        this.PaletteToken = PaletteToken;
        this.PaletteVersion = PaletteVersion;
        this.EntityVersion = EntityVersion;
        this.CreatedAtUtc = CreatedAtUtc;
        this.PaletteContentHash = PaletteContentHash;
        this.EndedAtUtc = EndedAtUtc;
        this.EndedBy = EndedBy;
    }

    /// <summary>
    /// Each property is init-only, so it can be set in the constructor, an object initializer or a
    /// `with` expression, and never afterwards.
    /// </summary>
    public Guid PreferenceId
    {
        get;
        init;
    }

    public TenantId TenantId
    {
        get;
        init;
    }

    public UserId UserId
    {
        get;
        init;
    }

    /// <summary>
    /// Nullable, so a preference need not be tied to a project.
    /// </summary>
    public ResourceId? ProjectId
    {
        get;
        init;
    }

    public StructureColorPreferenceScope Scope
    {
        get;
        init;
    }

    public StructureColorTargetKind TargetKind
    {
        get;
        init;
    }

    public Guid TargetId
    {
        get;
        init;
    }

    public string PaletteToken
    {
        get;
        init;
    }

    public string PaletteVersion
    {
        get;
        init;
    }

    public EntityVersion EntityVersion
    {
        get;
        init;
    }

    public DateTimeOffset CreatedAtUtc
    {
        get;
        init;
    }

    public string PaletteContentHash
    {
        get;
        init;
    }

    /// <summary>
    /// EndedAtUtc and EndedBy are separate nullables, and this type does not require them to be set
    /// together.
    /// </summary>
    public DateTimeOffset? EndedAtUtc
    {
        get;
        init;
    }

    public UserId? EndedBy
    {
        get;
        init;
    }

    /// <summary>
    /// Mirrors the constructor's parameter order, so positional deconstruction yields the values in
    /// that same order. A new property must be added to both lists in the same place, or positional
    /// callers will read shifted values.
    /// </summary>
    public void Deconstruct(
        out Guid PreferenceId,
        out TenantId TenantId,
        out UserId UserId,
        out ResourceId? ProjectId,
        out StructureColorPreferenceScope Scope,
        out StructureColorTargetKind TargetKind,
        out Guid TargetId,
        out string PaletteToken,
        out string PaletteVersion,
        out EntityVersion EntityVersion,
        out DateTimeOffset CreatedAtUtc,
        out string PaletteContentHash,
        out DateTimeOffset? EndedAtUtc,
        out UserId? EndedBy)
    {
        PreferenceId = this.PreferenceId;
        TenantId = this.TenantId;
        UserId = this.UserId;
        ProjectId = this.ProjectId;
        Scope = this.Scope;
        TargetKind = this.TargetKind;
        TargetId = this.TargetId;
        PaletteToken = this.PaletteToken;
        PaletteVersion = this.PaletteVersion;
        EntityVersion = this.EntityVersion;
        CreatedAtUtc = this.CreatedAtUtc;
        PaletteContentHash = this.PaletteContentHash;
        EndedAtUtc = this.EndedAtUtc;
        EndedBy = this.EndedBy;
    }
}

/// <summary>
/// A positional record, whose parameters become init-only properties with a generated Deconstruct
/// in this order. The Before and After values default to null, so an event may carry either side
/// alone, both sides, or neither.
/// </summary>
public sealed record UserStructureColorPreferenceEvent(
    Guid EventId,
    Guid PreferenceId,
    StructureColorPreferenceEventKind Kind,
    UserId ActorUserId,
    OperationId OperationId,
    DateTimeOffset OccurredAtUtc,
    string? BeforePaletteToken = null,
    string? BeforePaletteVersion = null,
    string? BeforePaletteContentHash = null,
    string? AfterPaletteToken = null,
    string? AfterPaletteVersion = null,
    string? AfterPaletteContentHash = null);
