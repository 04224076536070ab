/*
 * Translates a common user id into a typed tenant and user for one project, by looking it up in
 * the SQLite identity mapping store under this resolver's app id and the project's id.
 */
using LandeRia.Storage;
namespace ProgressBoard.Application.Tasks;
public sealed record ProjectTaskIdentityResolution(bool IsSuccess,ProgressBoard.Core.Identity.TenantId Tenant,ProgressBoard.Core.Identity.UserId User,int MappingGeneration);
public sealed class SqliteCommonUserTaskIdentityResolver:ICommonUserTaskIdentityResolver,IProjectTaskIdentityResolver
{
 private readonly SqliteApplicationIdentityMappingStore mappings;private readonly string appId;
 public SqliteCommonUserTaskIdentityResolver(SqliteApplicationIdentityMappingStore mappings,string appId){this.mappings=mappings;this.appId=appId;}
 /// <summary>
 /// Drops the tenant and mapping generation, so a failed lookup comes back as UserId.None rather
 /// than as an error.
 /// </summary>
 public ProgressBoard.Core.Identity.UserId Resolve(int commonUserId,ProjectData project)=>ResolveIdentity(commonUserId,project).User;
 public ProjectTaskIdentityResolution ResolveIdentity(int commonUserId,ProjectData project)
 {var r=mappings.Resolve(appId,project.ProjectId,commonUserId);if(!r.IsSuccess)return new(false,ProgressBoard.Core.Identity.TenantId.None,ProgressBoard.Core.Identity.UserId.None,0);return new(true,new ProgressBoard.Core.Identity.TenantId(r.TenantId),new ProgressBoard.Core.Identity.UserId(r.TypedUserId),r.MappingGeneration);}
}
