namespace ProgressBoard.Domain.Common;

/// <summary>Optimistic concurrency version for entities; persisted as a monotonic number.</summary>
public readonly record struct EntityVersion(long Value)
{
    /// <summary>
    /// Zero is valid, so a fresh entity can start at version 0; only negative values fail.
    /// </summary>
    public bool IsValid => Value >= 0;
}

/// <summary>Logical idempotency key for an authoring operation.</summary>
public readonly record struct OperationId(string Value)
{
    public bool IsValid => !string.IsNullOrWhiteSpace(Value);

    /// <summary>
    /// A default struct holds a null Value; this returns empty text instead of null.
    /// </summary>
    public override string ToString() => Value ?? string.Empty;
}
