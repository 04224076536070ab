/*
 * Immutable record bundling tenant, project, actor, scope, connector, credential, region and
 * policy references with an issue-expiry window, active flag and fingerprint.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Record equality compares all fourteen positional fields, including Active and RouteFingerprint.
/// </summary>
public sealed record ExternalOrderGatewayRouteAuthority(TenantId TenantId, ResourceId ProjectId, UserId ActorUserId, ResourceKey Scope, string Purpose, string ConnectorReference, string ConnectorVersion, string CredentialReference, string RegionCode, string PolicyVersion, DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc, bool Active, string RouteFingerprint);
