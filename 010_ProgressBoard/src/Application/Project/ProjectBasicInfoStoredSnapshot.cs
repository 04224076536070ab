using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

/// <summary>
/// <para>存储后恢复应保留的 ProjectBasicInfo 快照。</para>
/// <para>TenantId 是项目租户、ProjectId 是项目 ID、BasicInfoId 是基础信息 ID、CreatorUserId 是创建者、ProjectName 是项目名称、CustomerAuthorityId 是客户 Authority、MasterItemId 是见证项 ID、MasterVersion 是见证项版本、PlannedStartDate 和 PlannedEndDate 是计划周期、CreatedAtUtc 是创建时间、ProjectVersion 是项目版本、BasicInfoVersion 是基础信息版本、AggregateFingerprint 是基础信息指纹、AclGrants 是访问授权、PublishedMemberIds 是已发布成员、PhysicalCommitSequence 是物理提交序号。</para>
/// <para>修改考虑：这些字段共同证明存储副本能复现同一已接受状态；删除任何字段都会让合同把只匹配部分字段的损坏快照当成已保存。</para>
/// </summary>
public sealed record ProjectBasicInfoStoredSnapshot(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId BasicInfoId,
    UserId CreatorUserId,
    string ProjectName,
    string CustomerAuthorityId,
    ResourceId MasterItemId,
    EntityVersion MasterVersion,
    DateOnly PlannedStartDate,
    DateOnly PlannedEndDate,
    DateTimeOffset CreatedAtUtc,
    EntityVersion ProjectVersion,
    EntityVersion BasicInfoVersion,
    string AggregateFingerprint,
    IReadOnlyList<ProjectBasicInfoAclGrant> AclGrants,
    IReadOnlyList<UserId> PublishedMemberIds,
    long PhysicalCommitSequence);
