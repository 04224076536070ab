/*
 * Checks template and seed preview views, plus seed apply requests, before the UI acts on them.
 * Each Validate starts from the failures the preview already reports, adds codes for its own
 * checks, and returns them deduplicated and sorted. ValidateApply returns a single code instead.
 */
using System.Collections.Generic;
using System.Linq;
using ProgressBoard.Domain.Common;
namespace ProgressBoard.Application.Master;
public sealed record PmMasterSeedApplyResult(int AddedCount,int PreservedExistingCount,EntityVersion AuthorityVersion,OperationId OperationId);
public static class PmMasterUiContractGuard
{
 public static IReadOnlyList<PmMasterUiFailureCode> Validate(StandardProjectTemplatePreviewView preview)
 {
  var f=new HashSet<PmMasterUiFailureCode>(preview.ValidationFailures);
  if(!preview.PreviewHash.IsValid||!preview.SourceVersion.IsValid) f.Add(PmMasterUiFailureCode.InvalidRequest);
  // Counts must add up: 3 current plus 2 added must report 5. The total must also stay within the
  // per-project major limit.
  if(preview.ResultingMajorCount!=preview.CurrentMajorCount+preview.AddedMajorCount||preview.ResultingMajorCount>ProgressBoard.Domain.Master.HierarchyLimitPolicy.MajorLimitPerProject) f.Add(PmMasterUiFailureCode.HierarchyLimitExceeded);
  // Every major, and each of its middles, needs a responsible user selection.
  if(preview.MissingResponsibilityCodes.Count>0||preview.Majors.Any(x=>!x.ResponsibleUserSelectionId.HasValue||x.Middles.Any(m=>!m.ResponsibleUserSelectionId.HasValue))) f.Add(PmMasterUiFailureCode.ResponsibilityRequired);
  if(preview.Majors.Any(x=>x.ResultingMiddleCount!=x.CurrentMiddleCount+x.AddedMiddleCount||x.ResultingMiddleCount>ProgressBoard.Domain.Master.HierarchyLimitPolicy.MiddleLimitPerMajor)) f.Add(PmMasterUiFailureCode.HierarchyLimitExceeded);
  // The set removes repeated codes, and sorting by enum value keeps the output order stable.
  return f.OrderBy(x=>x).ToArray();
 }
 public static IReadOnlyList<PmMasterUiFailureCode> Validate(PmMasterSeedPreviewView preview)
 {
  var f=new HashSet<PmMasterUiFailureCode>(preview.ValidationFailures);
  // The seed version must match exactly, and MissingCount must equal the number of listed missing
  // codes.
  if(preview.SeedSetVersion!="PM-MASTER-SEED-2026-08-22.2"||!HashIsValid(preview.SeedManifestHash)||!HashIsValid(preview.PaletteContentHash)||!HashIsValid(preview.SeedBundleHash)||!preview.PreviewHash.IsValid||!preview.SourceVersion.IsValid||preview.MissingCount!=preview.MissingReservedSeedCodes.Count||preview.MissingCount<0||preview.ExistingCount<0||preview.DisabledCount<0||preview.ConflictCount<0) f.Add(PmMasterUiFailureCode.InvalidRequest);
  if(preview.ConflictCount>0) f.Add(PmMasterUiFailureCode.SeedIdentityConflict);
  return f.OrderBy(x=>x).ToArray();
 }
 /// <summary>
 /// The context's operation id must equal the request's own operation id, and Reason must contain
 /// non-whitespace text.
 /// </summary>
 public static PmMasterUiFailureCode ValidateApply(PmMasterSeedApplyRequest request)=>request.Context is not null&&request.Context.OperationId.IsValid&&request.OperationId.IsValid&&request.Context.OperationId==request.OperationId&&request.PreviewHash.IsValid&&request.SourceVersion.IsValid&&!string.IsNullOrWhiteSpace(request.Reason)?PmMasterUiFailureCode.None:PmMasterUiFailureCode.InvalidRequest;
 /// <summary>
 /// Lowercase hex fails this check.
 /// </summary>
 static bool HashIsValid(string value)=>value.Length==64&&value.All(c=>char.IsAsciiDigit(c)||c>='A'&&c<='F');
}
