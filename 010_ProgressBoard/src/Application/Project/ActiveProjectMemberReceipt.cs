/*
 * A record that bundles tenant, project, membership and user identifiers with a membership
 * version, a fingerprint, an active flag and an expiry time.
 */
using System;

using ProgressBoard.Core.Identity;

using ProgressBoard.Domain.Common;



namespace ProgressBoard.Application.Project;



public sealed record ActiveProjectMemberReceipt(TenantId TenantId,ResourceId ProjectId,

    ResourceId MembershipId,UserId UserId,EntityVersion MembershipVersion,string Fingerprint,

    bool IsActive,DateTimeOffset ExpiresAtUtc);
