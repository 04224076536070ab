/*
 * Builds and validates the first-version aggregate for a new project's basic info, together with
 * the records that describe its ACL grants and memberships. The constructor trims the names,
 * validates every field and then computes a SHA-256 fingerprint over a fixed JSON shape. Because
 * of this, any instance that exists has passed validation and carries a fingerprint that does not
 * change.
 */
using System.Security.Cryptography;using System.Text.Json;using ProgressBoard.Core.Identity;using ProgressBoard.Domain.Common;namespace ProgressBoard.Domain.Project;
/// <summary>
/// Pairs one user and one resource with a single capability string, such as "BasicInfo.Read".
/// </summary>
public sealed record ProjectBasicInfoAclGrant(UserId UserId,ResourceId ResourceId,string CapabilityCode);/// <summary>建立時取得專案與設定兩個非空 ID。</summary>
/// <summary>
/// A null name becomes "" and so fails validation. "  Alpha  " is stored as "Alpha". Validate must
/// run before Hash so that an invalid input never gets a fingerprint.
/// </summary>
public sealed class ProjectBasicInfoAggregate{public ProjectBasicInfoAggregate(TenantId tenantId,ResourceId projectId,ResourceId basicInfoId,UserId creatorUserId,string projectName,string customerAuthorityId,ResourceId masterItemId,EntityVersion masterVersion,DateOnly plannedStartDate,DateOnly plannedEndDate,DateTimeOffset createdAtUtc){TenantId=tenantId;ProjectId=projectId;BasicInfoId=basicInfoId;CreatorUserId=creatorUserId;ProjectName=projectName?.Trim()??"";CustomerAuthorityId=customerAuthorityId?.Trim()??"";MasterItemId=masterItemId;MasterVersion=masterVersion;PlannedStartDate=plannedStartDate;PlannedEndDate=plannedEndDate;CreatedAtUtc=createdAtUtc;Validate();Fingerprint=Hash();}
 /// <summary>
 /// The versions are fixed at 1 and only the creator appears in the ACL. The creator gets both Read
 /// and Write on BasicInfoId, and no members are published yet.
 /// </summary>
 public TenantId TenantId{get;}public ResourceId ProjectId{get;}public ResourceId BasicInfoId{get;}public UserId CreatorUserId{get;}public string ProjectName{get;}public string CustomerAuthorityId{get;}public ResourceId MasterItemId{get;}public EntityVersion MasterVersion{get;}public DateOnly PlannedStartDate{get;}public DateOnly PlannedEndDate{get;}public DateTimeOffset CreatedAtUtc{get;}public EntityVersion ProjectVersion=>new(1);public EntityVersion BasicInfoVersion=>new(1);public IReadOnlyList<UserId> InitialAclUsers=>Array.AsReadOnly(new[]{CreatorUserId});public IReadOnlyList<UserId> PublishedMemberIds=>Array.Empty<UserId>();public IReadOnlyList<ProjectBasicInfoAclGrant> InitialBasicInfoAclGrants=>Array.AsReadOnly(new[]{new ProjectBasicInfoAclGrant(CreatorUserId,BasicInfoId,"BasicInfo.Read"),new ProjectBasicInfoAclGrant(CreatorUserId,BasicInfoId,"BasicInfo.Write")});public bool CanReadBasicInfo(UserId user)=>user==CreatorUserId;public bool CanWriteBasicInfo(UserId user)=>user==CreatorUserId;public string Fingerprint{get;}
 /// <summary>
 /// The length limit applies after trimming, so 200 characters passes and 201 throws. Equal start
 /// and end dates are allowed. The project and basic-info IDs must differ.
 /// </summary>
 private void Validate(){if(TenantId.IsNone||ProjectId.IsNone||BasicInfoId.IsNone||ProjectId==BasicInfoId||CreatorUserId.IsNone)throw new ArgumentException("identity");if(string.IsNullOrWhiteSpace(ProjectName)||ProjectName.Length>200||string.IsNullOrWhiteSpace(CustomerAuthorityId)||MasterItemId.IsNone||MasterVersion.Value<=0)throw new ArgumentException("authority");if(PlannedEndDate<PlannedStartDate)throw new ArgumentException("date");}
 /// <summary>
 /// Dates use the "O" round-trip format. CreatedAtUtc is first converted to UTC, so the same
 /// instant given with different offsets hashes the same. The hard-coded version and ACL values
 /// mirror the properties and must be kept in step with them.
 /// </summary>
 private string Hash(){var input=new{domain="nws/project-basic-info/v1",TenantId=TenantId.ToString(),ProjectId=ProjectId.ToString(),BasicInfoId=BasicInfoId.ToString(),CreatorUserId=CreatorUserId.ToString(),ProjectName,CustomerAuthorityId,MasterItemId=MasterItemId.ToString(),MasterVersion=MasterVersion.Value,PlannedStartDate=PlannedStartDate.ToString("O"),PlannedEndDate=PlannedEndDate.ToString("O"),CreatedAtUtc=CreatedAtUtc.ToUniversalTime().ToString("O"),ProjectVersion=1,BasicInfoVersion=1,Acl=new[]{CreatorUserId.ToString()}};return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(input)));}}
/// <summary>
/// Links one user to one project, and IsCreator marks the creator's own entry.
/// </summary>
public sealed record ProjectMembership(ResourceId MembershipId,TenantId TenantId,ResourceId ProjectId,UserId UserId,bool IsCreator,EntityVersion Version);
