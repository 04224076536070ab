/*
 * Immutable records carry panel activation settings (flag, application, screen, versions) and an
 * issued receipt adding tenant, project, issue and expiry times and a fingerprint.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Views.ExternalOrder;

public sealed record ExternalOrderPanelActivationOptions(bool Enabled, string ApplicationId, string ScreenId, string SchemaVersion, string CapabilityVersion);
public sealed record ExternalOrderPanelActivationReceipt(TenantId TenantId, ResourceId ProjectId, string ApplicationId, string ScreenId, string SchemaVersion, string CapabilityVersion, DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc, string Fingerprint);
