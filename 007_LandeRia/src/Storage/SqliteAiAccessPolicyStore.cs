namespace LandeRia.Storage;

public sealed record AiAccessDecision(bool Allowed, DateTime? ExpiresAtUtc);

/// <summary>
/// Per-user AI access policies in landeria.db. A missing or expired policy denies.
/// </summary>
public sealed class SqliteAiAccessPolicyStore
{
    private readonly AuthDatabase db;
    private readonly Func<DateTime> clock;

    public SqliteAiAccessPolicyStore(AuthDatabase db, Func<DateTime>? clock = null)
    {
        this.db = db;
        this.clock = clock ?? (() => DateTime.UtcNow);
    }

    public AiAccessDecision GetEffective(string tenantId, int userId, string appId, string capability)
    {
        var row = db.Query("SELECT allowed, expires_at FROM ai_access_policies " +
                           "WHERE tenant_id = $tenant AND user_id = $user AND app_id = $app AND capability = $capability",
                r => new AiAccessDecision(r.GetInt32(0) != 0, r.IsDBNull(1) ? null : AuthDatabase.ReadStamp(r.GetString(1))),
                ("$tenant", tenantId), ("$user", userId), ("$app", appId), ("$capability", capability))
            .SingleOrDefault();
        if (row is null || (row.ExpiresAtUtc is { } until && until <= clock())) return new(false, row?.ExpiresAtUtc);
        return row;
    }
}
