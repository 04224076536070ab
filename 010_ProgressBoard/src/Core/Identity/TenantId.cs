using System;

namespace ProgressBoard.Core.Identity;

/// <summary>Strong identity for a tenant (organization scope). Distinct from users or arbitrary <see cref="Guid"/> values.</summary>
public readonly record struct TenantId(Guid Value)
{
    public static readonly TenantId None = new(Guid.Empty);
    /// <summary>
    /// Guid.Empty is reserved as None, so default(TenantId) equals None.
    /// </summary>
    public bool IsNone => Value == Guid.Empty;
    /// <summary>
    /// Format "D" gives the hyphenated 36-character form without braces.
    /// </summary>
    public override string ToString() => Value.ToString("D");
}

/// <summary>Canonical identity of a user within a tenant-scoped authorization context.</summary>
public readonly record struct UserId(Guid Value)
{
    public static readonly UserId None = new(Guid.Empty);
    /// <summary>
    /// As with TenantId, default(UserId) equals None.
    /// </summary>
    public bool IsNone => Value == Guid.Empty;
    public override string ToString() => Value.ToString("D");
}

/// <summary>Strong identity for any governed resource referenced by authorization evaluation.</summary>
public readonly record struct ResourceId(Guid Value)
{
    public static readonly ResourceId None = new(Guid.Empty);
    /// <summary>
    /// As with TenantId, default(ResourceId) equals None.
    /// </summary>
    public bool IsNone => Value == Guid.Empty;
    public override string ToString() => Value.ToString("D");
}
