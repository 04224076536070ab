namespace LandeRia.Storage;

/// <summary>IsSuccess false leaves the Guids empty and the generation 0.</summary>
public sealed record IdentityMappingResult(bool IsSuccess, Guid TenantId, Guid TypedUserId, int MappingGeneration);

/// <summary>
/// Maps a common-login user id (int) to the tenant and user Guids that the central session gave
/// for that user in an app. The generation starts at 1 and grows each time the mapping changes.
/// </summary>
public sealed class SqliteApplicationIdentityMappingStore
{
    private readonly AuthDatabase db;

    public SqliteApplicationIdentityMappingStore(AuthDatabase db) => this.db = db;

    /// <summary>A project without an id (not yet saved) resolves to nothing.</summary>
    public IdentityMappingResult Resolve(string appId, Guid projectId, int commonUserId)
    {
        if (projectId == Guid.Empty || commonUserId <= 0) return new(false, Guid.Empty, Guid.Empty, 0);
        return db.Query("SELECT tenant_id, user_id, generation FROM identity_mappings WHERE app_id = $app AND common_user_id = $user",
                r => new IdentityMappingResult(true, Guid.Parse(r.GetString(0)), Guid.Parse(r.GetString(1)), r.GetInt32(2)),
                ("$app", appId), ("$user", commonUserId))
            .SingleOrDefault() ?? new(false, Guid.Empty, Guid.Empty, 0);
    }

    /// <summary>Keeps the mapping that the central session gave at sign-in.</summary>
    public void Record(string appId, int commonUserId, Guid tenantId, Guid userId)
    {
        if (tenantId == Guid.Empty || userId == Guid.Empty) return;
        db.Execute("INSERT INTO identity_mappings(app_id, common_user_id, tenant_id, user_id, generation) " +
                   "VALUES($app, $common, $tenant, $user, 1) ON CONFLICT(app_id, common_user_id) DO UPDATE SET " +
                   "tenant_id = excluded.tenant_id, user_id = excluded.user_id, generation = generation + 1 " +
                   "WHERE tenant_id <> excluded.tenant_id OR user_id <> excluded.user_id",
            ("$app", appId), ("$common", commonUserId), ("$tenant", tenantId.ToString("D")), ("$user", userId.ToString("D")));
    }
}
