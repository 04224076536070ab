/*
 * A record naming the user responsible for one project in a tenant, with its version.
 */
namespace ProgressBoard.Domain.Project;

using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

public sealed record ProjectResponsibility(
    ResourceId ResponsibilityId,
    TenantId TenantId,
    ResourceId ProjectId,
    UserId ResponsibleUserId,
    EntityVersion Version);
