/*
 * Turns a template preview into bindable text and an apply flag. ApplyPreview runs a contract
 * guard on the preview. It fills the count, per-major and missing-responsibility summaries. It
 * allows apply only when the preview permits it and the guard reports no problems. ShowFailure
 * maps a failure code to a status message and always turns apply off. Properties raise
 * PropertyChanged through Set, and only when a value actually changes.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ProgressBoard.Application.Master;
namespace ProgressBoard.ViewModels.Templates;
public sealed class StandardProjectTemplateViewModel:INotifyPropertyChanged
{
 public StandardProjectTemplateViewModel(ICommand previewProjectTemplateCommand,ICommand applyProjectTemplateCommand){PreviewProjectTemplateCommand=previewProjectTemplateCommand;ApplyProjectTemplateCommand=applyProjectTemplateCommand;}
 public event PropertyChangedEventHandler? PropertyChanged;
 /// <summary>
 /// CanPreview has no backing field and is read live from the command, so it has to be raised
 /// explicitly, which ApplyPreview does at its end.
 /// </summary>
 public ICommand PreviewProjectTemplateCommand{get;}public ICommand ApplyProjectTemplateCommand{get;}public bool CanPreview=>PreviewProjectTemplateCommand.CanExecute(null);bool _canApply;
 public bool CanApply{get=>_canApply;private set=>Set(ref _canApply,value);}string _status="テンプレートを選択して追加内容を確認してください。";public string StatusMessage{get=>_status;private set=>Set(ref _status,value);}    string _counts="";public string CountSummary{get=>_counts;private set=>Set(ref _counts,value);}string _majors="";public string MajorSummary{get=>_majors;private set=>Set(ref _majors,value);}string _missing="";public string MissingResponsibilitySummary{get=>_missing;private set=>Set(ref _missing,value);}string _validation="";public string ValidationSummary{get=>_validation;private set=>Set(ref _validation,value);}
 string _partial="失敗時は1件も追加せず、既存工程を維持します。";public string PartialWriteMessage{get=>_partial;private set=>Set(ref _partial,value);}
 /// <summary>
 /// Each entry in the guard's result is a problem; its Count drives both the validation text and
 /// CanApply.
 /// </summary>
 public void ApplyPreview(StandardProjectTemplatePreviewView p){var projection=PmMasterUiContractGuard.Validate(p);
  // For example, 3 current and 2 added majors with 5 resulting gives the text "現在 3 + 追加 2 = 5";
  // the same pattern is repeated for every major's middle counts, joined by " / ".
  StatusMessage=p.TemplateName+" のpreviewです。";CountSummary=$"Lタスク: 現在 {p.CurrentMajorCount} + 追加 {p.AddedMajorCount} = {p.ResultingMajorCount}";MajorSummary=string.Join(" / ",p.Majors.Select(x=>$"{x.DisplayName}: Mタスク {x.CurrentMiddleCount}+{x.AddedMiddleCount}={x.ResultingMiddleCount}"));MissingResponsibilitySummary=p.MissingResponsibilityCodes.Count==0?"責任者の不足はありません。":"責任者の設定が必要: "+string.Join(", ",p.MissingResponsibilityCodes);ValidationSummary=projection.Count==0?"検証済みです。":string.Join(" / ",projection);CanApply=p.CanApply&&projection.Count==0;Notify(nameof(CanPreview));}
 /// <summary>
 /// Only unmatched codes include the detail text; the other summaries keep their last preview
 /// values.
 /// </summary>
 public void ShowFailure(PmMasterUiFailureCode code,string detail){StatusMessage=code switch{PmMasterUiFailureCode.PermissionDenied=>"権限がないため操作できません。",PmMasterUiFailureCode.StalePreview=>"元データが変わりました。再previewしてください。",PmMasterUiFailureCode.PartialWritePrevented=>"一括保存を中止し、既存工程を維持しました。",_=>"処理できません: "+detail};CanApply=false;}
 /// <summary>
 /// Set uses default equality and returns whether the value changed; through CallerMemberName,
 /// Notify raises the name of the setter that called it.
 /// </summary>
 bool Set<T>(ref T f,T v,[CallerMemberName]string? n=null){if(EqualityComparer<T>.Default.Equals(f,v))return false;f=v;Notify(n);return true;}void Notify([CallerMemberName]string? n=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(n));
}
