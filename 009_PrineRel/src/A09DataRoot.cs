/*
 * Wraps a caller-supplied authorization check as a delegate. It also builds a per-user data
 * directory path under a configured root, from tenant and user GUIDs written without hyphens.
 */
namespace PrineRel;

public sealed class A09RequestAuthorization(Func<bool> isAuthorized)
{
    private readonly Func<bool> isAuthorized = isAuthorized;

    public bool IsAuthorized() => this.isAuthorized();
}

public static class A09DataRoot
{
    public static string ForCompanyUser(string configuredRoot, Guid tenantId, Guid userId) =>
        Path.Combine(configuredRoot, "tenants",
            tenantId.ToString("N"), "users", userId.ToString("N"));
}
