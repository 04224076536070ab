/*
 * Holds bindable state for previewing and applying missing master seed items through two injected
 * commands. ApplyPreview fills the count, missing-code and validation summaries from a preview
 * view and records whether applying is allowed; ShowFailure shows a status message and clears that
 * permission. CanApply requires that recorded permission, a non-blank Reason and the ensure
 * command's CanExecute.
 */
using System.Collections.Generic;using System.ComponentModel;using System.Runtime.CompilerServices;using System.Windows.Input;using ProgressBoard.Application.Master;
namespace ProgressBoard.ViewModels.Master;public sealed class PmMasterSeedViewModel:INotifyPropertyChanged
{
 /// <summary>
 /// _previewCanApply stays false until an accepted preview arrives, so CanApply is false at start.
 /// </summary>
 bool _previewCanApply;string _status="不足項目を確認してください。",_counts="",_codes="",_validation="",_reason="";
 public PmMasterSeedViewModel(ICommand previewMissingPmMasterSeedCommand,ICommand ensurePmMasterSeedSetCommand){PreviewMissingPmMasterSeedCommand=previewMissingPmMasterSeedCommand;EnsurePmMasterSeedSetCommand=ensurePmMasterSeedSetCommand;}
 public event PropertyChangedEventHandler? PropertyChanged;public ICommand PreviewMissingPmMasterSeedCommand{get;}public ICommand EnsurePmMasterSeedSetCommand{get;}
 public bool CanPreview=>PreviewMissingPmMasterSeedCommand.CanExecute(null);public bool CanApply=>_previewCanApply&&!string.IsNullOrWhiteSpace(Reason)&&EnsurePmMasterSeedSetCommand.CanExecute(null);
 /// <summary>
 /// Changing Reason re-raises CanApply because a blank or whitespace-only reason blocks applying.
 /// </summary>
 public string StatusMessage{get=>_status;private set=>Set(ref _status,value);}public string CountSummary{get=>_counts;private set=>Set(ref _counts,value);}public string MissingCodesSummary{get=>_codes;private set=>Set(ref _codes,value);}public string ValidationSummary{get=>_validation;private set=>Set(ref _validation,value);}public string PreservationMessage=>"失敗時は1件も追加せず、既存・無効・独自項目をそのまま維持します。";public string Reason{get=>_reason;set{if(Set(ref _reason,value))Notify(nameof(CanApply));}}
 /// <summary>
 /// A preview is applicable only when its own CanApply is true and the guard returns no issues; for
 /// example, a single issue keeps CanApply false even when the preview allows it.
 /// </summary>
 public void ApplyPreview(PmMasterSeedPreviewView p){var issues=PmMasterUiContractGuard.Validate(p);StatusMessage="seed "+p.SeedSetVersion+" のpreviewです。";CountSummary=$"不足 {p.MissingCount} / 既存 {p.ExistingCount} / 無効 {p.DisabledCount} / 競合 {p.ConflictCount}";MissingCodesSummary=p.MissingReservedSeedCodes.Count==0?"不足はありません。":string.Join(", ",p.MissingReservedSeedCodes);ValidationSummary=issues.Count==0?"検証済みです。":string.Join(" / ",issues);_previewCanApply=p.CanApply&&issues.Count==0;Notify(nameof(CanApply));Notify(nameof(CanPreview));}
 /// <summary>
 /// Every failure drops the preview permission, so a fresh ApplyPreview is needed before applying
 /// again.
 /// </summary>
 public void ShowFailure(PmMasterUiFailureCode code,string detail){StatusMessage=code switch{PmMasterUiFailureCode.PermissionDenied=>"権限がないため操作できません。",PmMasterUiFailureCode.StalePreview=>"マスターが変わりました。再previewしてください。",PmMasterUiFailureCode.PartialWritePrevented=>"一括保存を中止し、既存マスターを維持しました。",_=>"処理できません: "+detail};_previewCanApply=false;Notify(nameof(CanApply));}
 bool Set<T>(ref T f,T v,[CallerMemberName]string? n=null){if(Equals(f,v))return false;f=v;Notify(n);return true;}void Notify([CallerMemberName]string? n=null)=>PropertyChanged?.Invoke(this,new(n));
}
