
/*
 * Three immutable records describe rule scope: a template with a registry version, scope and
 * optional screen and admin settings; a resolved binding that adds a rule id and ids of concrete
 * entities; and a runtime screen context.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed record RuleScopeTemplate(
    int ScopeRegistryVersion,
    SignedPolicyScope Scope,
    string? ProductScreenId = null,
    AdminAccessMode? AdminAccessMode = null,
    int? AdminCapabilityRegistryVersion = null);

/// <summary>
/// Every member after Scope defaults to null, so a binding can be created from just the rule id,
/// registry version and scope.
/// </summary>
public sealed record ResolvedRuleBinding(
    string RuleId,
    int ScopeRegistryVersion,
    SignedPolicyScope Scope,
    string? TenantId = null,
    string? ScreenId = null,
    string? ProjectId = null,
    string? BasicInfoId = null,
    string? MajorId = null,
    string? MiddleId = null,
    string? TaskId = null,
    string? DocumentId = null,
    string? EventId = null,
    string? CurrentUserId = null,
    string? ProfileUserId = null,
    IReadOnlySet<string>? Capabilities = null,
    AdminAccessMode? AdminAccessMode = null,
    int? AdminCapabilityRegistryVersion = null);

/// <summary>
/// Tenant and screen ids are non-nullable here, and the nullable entity ids have no defaults, so
/// every argument must be passed.
/// </summary>
public sealed record RuntimeScreenContext(
    string TenantId,
    string ScreenId,
    string? ProjectId,
    string? BasicInfoId,
    string? MajorId,
    string? MiddleId,
    string? TaskId,
    string? DocumentId,
    string? EventId);
