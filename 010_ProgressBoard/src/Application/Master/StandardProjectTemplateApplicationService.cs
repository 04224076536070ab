/*
 * Checks that the caller holds the required capability, then previews or applies a standard
 * project template to a project's hierarchy of majors and middles. The hierarchy is kept in a
 * master authority document. Preview reads the document and walks the template's major and middle
 * seed codes. It counts existing non-archived items, checks hierarchy limits and responsibility
 * selections, and hashes its inputs. Apply runs inside store.Transact: it replays or rejects by
 * operation receipt, rejects a stale source version, and rebuilds and re-checks the preview. It
 * then appends majors, middles, color audits and folder outbox items, bumps versions and records a
 * receipt.
 */
using System.Text;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Master;
using ProgressBoard.Infrastructure.Master;

namespace ProgressBoard.Application.Master;
public sealed class StandardProjectTemplateApplicationService:IStandardProjectTemplateApplicationService
{
 /// <summary>
 /// store supplies the authority document for reads and transactions, and authorizer makes the
 /// capability decision after the session precheck.
 /// </summary>
 private readonly IPmMasterAuthorityStore store;private readonly Core.Session.ICapabilityAuthorizer authorizer;
 public StandardProjectTemplateApplicationService(IPmMasterAuthorityStore store,Core.Session.ICapabilityAuthorizer authorizer){this.store=store;this.authorizer=authorizer;}
 /// <summary>
 /// The authority version returned here and the PreviewHash in the view are the two values that
 /// ApplyAsync later compares against the current document. A denied caller gets a validation
 /// failure coded PermissionDenied.
 /// </summary>
 public Task<Application.Common.ServiceResult<StandardProjectTemplatePreviewView>> PreviewAsync(StandardProjectTemplatePreviewRequest request,CancellationToken cancellationToken)
 {if(!Authorized(request.Context))return Task.FromResult<Application.Common.ServiceResult<StandardProjectTemplatePreviewView>>(new Application.Common.ServiceValidationFailed<StandardProjectTemplatePreviewView>(new Application.Common.ServiceFailure("PermissionDenied","templateを確認する権限がありません。")));var doc=store.Read();return Task.FromResult<Application.Common.ServiceResult<StandardProjectTemplatePreviewView>>(new Application.Common.ServiceSucceeded<StandardProjectTemplatePreviewView>(BuildPreview(doc,request.Context.Session.Tenant,request.Context.Screen.Scope.Project.Value,request.TemplateMasterId,request.ResponsibilitySelections),new Domain.Common.EntityVersion(doc.AuthorityVersion)));}
 /// <summary>
 /// All the work runs synchronously inside store.Transact and is wrapped in Task.FromResult. Only
 /// IOException, UnauthorizedAccessException and PmColorException are turned into
 /// AuthorityUnavailable.
 /// </summary>
 public Task<Application.Common.ServiceResult<StandardProjectTemplateApplyResult>> ApplyAsync(StandardProjectTemplateApplyRequest request,CancellationToken cancellationToken)
 {if(!Authorized(request.Context))return Task.FromResult<Application.Common.ServiceResult<StandardProjectTemplateApplyResult>>(new Application.Common.ServiceValidationFailed<StandardProjectTemplateApplyResult>(new Application.Common.ServiceFailure("PermissionDenied","templateを適用する権限がありません。")));try{return Task.FromResult<Application.Common.ServiceResult<StandardProjectTemplateApplyResult>>(store.Transact(doc=>
 {var fp=TemplateFingerprint(request);
 // Receipts are matched on command code, operation id, tenant and actor, so the same operation id
 // from another user or tenant is not treated as a replay.
 var prior=doc.OperationReceipts.SingleOrDefault(x=>x.CommandCode=="ApplyStandardTemplate"&&x.OperationId==request.OperationId.Value&&x.TenantId==request.Context.Session.Tenant.Value&&x.ActorUserId==request.Context.Session.User.Value);
 // A replay with the same fingerprint returns the stored counts, project version and result
 // version and writes nothing. The same operation id with a different fingerprint becomes a
 // conflict carrying the current authority version.
 if(prior!=null)return prior.RequestFingerprint==fp?NoCommit(new Application.Common.ServiceSucceeded<StandardProjectTemplateApplyResult>(new StandardProjectTemplateApplyResult(prior.AddedMajorCount,prior.AddedMiddleCount,new Domain.Common.EntityVersion(prior.ResultProjectVersion),request.OperationId),new Domain.Common.EntityVersion(prior.ResultVersion)),doc):NoCommit(new Application.Common.ServiceConflict<StandardProjectTemplateApplyResult>(new Application.Common.ServiceFailure("OperationConflict","同じ操作IDの内容が異なります。"),new Domain.Common.EntityVersion(doc.AuthorityVersion)),doc);
 // This check comes after the replay check because a committed apply bumps AuthorityVersion. Done
 // in the other order, a retry of that apply would wrongly report StalePreview instead of
 // returning its stored result.
 if(doc.AuthorityVersion!=request.SourceVersion.Value)return NoCommit(new Application.Common.ServiceConflict<StandardProjectTemplateApplyResult>(new Application.Common.ServiceFailure("StalePreview","Projectが更新されています。再previewしてください。"),new Domain.Common.EntityVersion(doc.AuthorityVersion)),doc);
 // The preview is rebuilt from the current document rather than trusted from the request. Its hash
 // covers the authority version, project, template, seed content hash and every selection, so any
 // drift fails the comparison below.
 var projectId=request.Context.Screen.Scope.Project.Value;var preview=BuildPreview(doc,request.Context.Session.Tenant,projectId,request.TemplateMasterId,request.ResponsibilitySelections);
 var failures=PmMasterUiContractGuard.Validate(preview);
 // CanApply is false whenever a responsibility is missing. Getting past this line therefore means
 // every major and middle code has an entry in ResponsibilitySelections, which the indexers below
 // rely on.
 if(preview.PreviewHash!=request.PreviewHash||failures.Count>0||!preview.CanApply)return NoCommit< StandardProjectTemplateApplyResult>(new Application.Common.ServiceValidationFailed<StandardProjectTemplateApplyResult>(new Application.Common.ServiceFailure("PreviewInvalid","template preview、責任者、上限を確認してください。")),doc);
 // The seed manifest is rebuilt so that colors and display data come from the same records the
 // preview used. A single now value timestamps every audit event of this apply.
 var project=doc.Projects.SingleOrDefault(x=>x.TenantId==request.Context.Session.Tenant.Value&&x.ProjectId==projectId);var seed=PmMasterSeedManifestV2.CreateCanonical(request.Context.Session.Tenant);var palette=PmColorPaletteLastKnownGood.Resolve(seed.Palette,request.Context.Session.Tenant,doc.PaletteActivationReceipts);var now=DateTimeOffset.UtcNow;
 // A project with no stored hierarchy yet is created here and stamped with the seed set version
 // and the current seed content hash.
 if(project==null){project=new StoredProjectHierarchy{TenantId=request.Context.Session.Tenant.Value,ProjectId=projectId,SeedSetVersion="PM-MASTER-SEED-2026-08-22.2",SeedContentHash=seed.ContentHash};doc.Projects.Add(project);} 
 int middleCount=0;
 foreach(var majorPreview in preview.Majors)
 {var majorSeed=seed.Records.Single(x=>x.ReservedSeedCode==majorPreview.ReservedSeedCode);
  // Each major gets a fresh id. Its color snapshot is resolved from the palette and the seed's
  // parsed style, and a color failure surfaces as PmColorException.
  var storedMajor=new StoredMajor{MajorId=Guid.NewGuid(),ReservedSeedCode=majorPreview.ReservedSeedCode,ResponsibleUserId=request.ResponsibilitySelections[majorPreview.ReservedSeedCode].Value,ColorSnapshot=PmProjectColorResolver.ResolveMajor(palette,request.Context.Session.Tenant,PmMasterColorApplicationService.ParseStyle(majorSeed),new EntityVersion(majorSeed.PayloadVersion))};
  project.Majors.Add(storedMajor);
  AddColorAudit(doc,project.ProjectId,storedMajor.MajorId,storedMajor.ColorSnapshot,request,now);
  // Each created major and middle gets its own outbox item, keyed by resource id and carrying the
  // display name from the preview and the operation id.
  project.FolderOutbox.Add(new FolderCreationOutboxItem{OutboxId=Guid.NewGuid(),ResourceId=storedMajor.MajorId,ResourceType="Major",DisplayNameSnapshot=majorPreview.DisplayName,OperationId=request.OperationId.Value});
  foreach(var middlePreview in majorPreview.Middles)
  {var middleSeed=seed.Records.Single(x=>x.ReservedSeedCode==middlePreview.ReservedSeedCode);var storedMiddle=new StoredMiddle{MiddleId=Guid.NewGuid(),ReservedSeedCode=middlePreview.ReservedSeedCode,ResponsibleUserId=request.ResponsibilitySelections[middlePreview.ReservedSeedCode].Value,ColorSnapshot=PmProjectColorResolver.ResolveMiddle(palette,request.Context.Session.Tenant,PmMasterColorApplicationService.ParseStyle(middleSeed),storedMajor.ColorSnapshot,new EntityVersion(middleSeed.PayloadVersion))};storedMajor.Middles.Add(storedMiddle);middleCount++;AddColorAudit(doc,project.ProjectId,storedMiddle.MiddleId,storedMiddle.ColorSnapshot,request,now);
  project.FolderOutbox.Add(new FolderCreationOutboxItem{OutboxId=Guid.NewGuid(),ResourceId=storedMiddle.MiddleId,ResourceType="Middle",DisplayNameSnapshot=middlePreview.DisplayName,OperationId=request.OperationId.Value});}
 }
 // The project and authority versions are each bumped once per apply. The receipt stores the new
 // project and authority versions so a replay can return them.
 project.EntityVersion+=1;doc.AuthorityVersion+=1;doc.OperationReceipts.Add(new StoredOperationReceipt{TenantId=request.Context.Session.Tenant.Value,ActorUserId=request.Context.Session.User.Value,OperationId=request.OperationId.Value,CommandCode="ApplyStandardTemplate",RequestFingerprint=fp,AddedMajorCount=preview.Majors.Count,AddedMiddleCount=middleCount,ResultVersion=doc.AuthorityVersion,ResultProjectVersion=project.EntityVersion});
 // Returning true as the first argument of AuthorityMutation marks this as the committing path.
 // The result carries the bumped project version, and the service result carries the bumped
 // authority version.
 var result=new StandardProjectTemplateApplyResult(preview.Majors.Count,middleCount,new Domain.Common.EntityVersion(project.EntityVersion),request.OperationId);return new AuthorityMutation<Application.Common.ServiceResult<StandardProjectTemplateApplyResult>>(true,doc,new Application.Common.ServiceSucceeded<StandardProjectTemplateApplyResult>(result,new Domain.Common.EntityVersion(doc.AuthorityVersion)));}))
 ;}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException||ex is PmColorException)
 {return Task.FromResult<Application.Common.ServiceResult<StandardProjectTemplateApplyResult>>(new Application.Common.ServiceAuthorityUnavailable<StandardProjectTemplateApplyResult>(new Application.Common.ServiceFailure("AuthorityUnavailable","templateを保存できませんでした。")));}}

 /// <summary>
 /// Before hashes are empty because every resource audited here was just created. Callers pass one
 /// shared committedAt for the whole apply.
 /// </summary>
 private static void AddColorAudit(PmMasterAuthorityDocument document,Guid projectId,Guid resourceId,ProjectColorSnapshot snapshot,StandardProjectTemplateApplyRequest request,DateTimeOffset committedAt)
 {document.ColorAuditEvents.Add(new StoredMasterColorAuditEvent{AuditId=Guid.NewGuid(),TenantId=request.Context.Session.Tenant.Value,ProjectId=projectId,ResourceId=resourceId,BeforeHash="",AfterHash=snapshot.ResolvedVisualStyleHash,PaletteToken=snapshot.PaletteTokenSnapshot,PaletteVersion=snapshot.PaletteVersionSnapshot,BeforePaletteContentHash="",AfterPaletteContentHash=snapshot.PaletteContentHashSnapshot,ActorUserId=request.Context.Session.User.Value,Reason="ApplyStandardTemplate",OperationId=request.OperationId.Value,AtUtc=committedAt});}

 /// <summary>
 /// Single throws unless exactly one ProjectTemplate record has the given id. existingMajor counts
 /// only non-archived majors and is 0 when the project has no stored hierarchy.
 /// </summary>
 private static StandardProjectTemplatePreviewView BuildPreview(PmMasterAuthorityDocument doc,TenantId tenantId,Guid projectId,Guid templateId,IReadOnlyDictionary<string,UserId> selections)
 {var seed=PmMasterSeedManifestV2.CreateCanonical(tenantId);var template=seed.Records.Single(x=>x.MasterType==PmMasterType.ProjectTemplate&&x.StableMasterId==templateId);var project=doc.Projects.SingleOrDefault(x=>x.TenantId==tenantId.Value&&x.ProjectId==projectId);int existingMajor=project?.Majors.Count(x=>!x.IsArchived)??0;var majors=new List<TemplateMajorPreview>();var missing=new List<string>();
 List<PmMasterUiFailureCode> failures;string rawHash,previewHash;
 // Existing middles are counted on the first non-archived major with the same seed code. Missing
 // codes are listed middles first, then their major. For example, a major M with middles a and b
 // and a selection only for M gives missing [a, b].
 using(JsonDocument templateDoc=JsonDocument.Parse(PmMasterJcsCanonicalizerV2.Canonicalize(template.TypedPayload)))foreach(var majorElement in templateDoc.RootElement.GetProperty("majors").EnumerateArray()){var majorCode=majorElement.GetProperty("majorReservedSeedCode").GetString()!;var majorSeed=seed.Records.Single(x=>x.ReservedSeedCode==majorCode);var existingMiddle=project?.Majors.FirstOrDefault(x=>!x.IsArchived&&x.ReservedSeedCode==majorCode)?.Middles.Count(x=>!x.IsArchived)??0;var middles=new List<TemplateMiddlePreview>();foreach(var middleElement in majorElement.GetProperty("middleReservedSeedCodes").EnumerateArray()){var middleCode=middleElement.GetString()!;var middleSeed=seed.Records.Single(x=>x.ReservedSeedCode==middleCode);selections.TryGetValue(middleCode,out var selected);if(selected.IsNone)missing.Add(middleCode);middles.Add(new TemplateMiddlePreview(middleCode,middleSeed.DisplayName,selected.IsNone?null:selected));}selections.TryGetValue(majorCode,out var majorSelected);if(majorSelected.IsNone)missing.Add(majorCode);majors.Add(new TemplateMajorPreview(majorCode,majorSeed.DisplayName,majorSelected.IsNone?null:majorSelected,existingMiddle,middles.Count,existingMiddle+middles.Count,middles));}
 // For example, 3 existing majors plus a 4-major template gives 7, which is compared with
 // MajorLimitPerProject.
 int existingTotal=existingMajor+majors.Count;
 // Selections are ordered ordinally so that the same set gives the same hash regardless of
 // dictionary order. Selections for codes outside the template still change the hash.
 rawHash=$"template|{doc.AuthorityVersion}|{projectId:D}|{template.StableMasterId:D}|{seed.ContentHash}|{string.Join('|',selections.OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>$"{x.Key}:{x.Value.Value:D}"))}";
 failures=new List<PmMasterUiFailureCode>();
 // The comparisons are strict, so reaching a limit exactly is allowed and only exceeding it fails.
 if(existingTotal>HierarchyLimitPolicy.MajorLimitPerProject||majors.Any(x=>x.ResultingMiddleCount>HierarchyLimitPolicy.MiddleLimitPerMajor))failures.Add(PmMasterUiFailureCode.HierarchyLimitExceeded);
 if(missing.Count>0)failures.Add(PmMasterUiFailureCode.ResponsibilityRequired);
 // The result is an uppercase hex string of the SHA-256 digest of the UTF-8 bytes of rawHash.
 previewHash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(rawHash)));
 // CanApply is true only when neither the limit check nor the responsibility check added a
 // failure.
 return new StandardProjectTemplatePreviewView(template.StableMasterId,template.DisplayName,existingMajor,majors.Count,existingTotal,majors,missing,failures,new PreviewHash(previewHash),new Domain.Common.EntityVersion(doc.AuthorityVersion),failures.Count==0);}
 /// <summary>
 /// Access requires a non-null context, a session precheck that returns null, and an authorizer
 /// decision of Allowed. The next overload applies the same rule to command contexts.
 /// </summary>
 private bool Authorized(Application.Common.QueryContext context)=>context!=null&&Core.Session.SessionGate.Precheck(context.Session,context.Screen.Scope,context.RequiredCapabilityCode)==null&&authorizer.Authorize(context.Session,context.Screen.Scope,context.RequiredCapabilityCode).Allowed;
 private bool Authorized(Application.Common.CommandContext context)=>context!=null&&Core.Session.SessionGate.Precheck(context.Session,context.Screen.Scope,context.RequiredCapabilityCode)==null&&authorizer.Authorize(context.Session,context.Screen.Scope,context.RequiredCapabilityCode).Allowed;
 /// <summary>
 /// The project id is not listed separately because the preview hash already covers it. Selections
 /// here are sorted with the default string comparer, unlike the ordinal order used for the preview
 /// hash.
 /// </summary>
 private static string TemplateFingerprint(StandardProjectTemplateApplyRequest r)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"{r.Context.Session.Tenant.Value:D}|{r.Context.Session.User.Value:D}|{r.TemplateMasterId:D}|{r.PreviewHash.Value}|{r.SourceVersion.Value}|{string.Join('|',r.ResponsibilitySelections.OrderBy(x=>x.Key).Select(x=>$"{x.Key}:{x.Value.Value:D}"))}")));
 /// <summary>
 /// Wraps a result with the commit flag false, which every non-committing path in ApplyAsync uses.
 /// </summary>
 private static AuthorityMutation< Application.Common.ServiceResult<T>> NoCommit<T>(Application.Common.ServiceResult<T> result,PmMasterAuthorityDocument doc)=>new(false,doc,result);
}
