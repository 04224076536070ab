/*
 * Holds the bindable state of a master-color panel whose six actions are injected commands that it
 * never runs itself. Its Can* flags mirror each command's CanExecute(null). NotifyCommands
 * re-raises all six after a palette token or inherit-flag change, and after outside code reports a
 * result through ShowPreview or ShowFailure.
 */
using System.Collections.Generic;using System.ComponentModel;using System.Linq;using System.Runtime.CompilerServices;using System.Windows.Input;using ProgressBoard.Application.Master;using ProgressBoard.Core.Identity;using ProgressBoard.Domain.Master;
namespace ProgressBoard.ViewModels.Master;public sealed class PmMasterColorViewModel:INotifyPropertyChanged
{
 /// <summary>
 /// The token starts at a fixed default, so the light/dark labels keep placeholder text and are not
 /// derived from it until the selection actually changes.
 /// </summary>
 bool _inherit;string _target="Lタスクを選択してください。",_selected="pm.structure.slate",_status="構造色をpreviewしてください。",_impact="既存Projectは自動変更されません。",_light="選択色のLight表示",_dark="選択色のDark表示";
 public event PropertyChangedEventHandler? PropertyChanged;public ICommand PreviewMasterColorCommand{get;}public ICommand SaveMasterColorCommand{get;}public ICommand PreviewProjectColorMigrationCommand{get;}public ICommand ApplyProjectColorMigrationCommand{get;}public ICommand ImportMasterColorCommand{get;}public ICommand ExportMasterColorCommand{get;}
 public PmMasterColorViewModel(ICommand previewMasterColorCommand,ICommand saveMasterColorCommand,ICommand previewProjectColorMigrationCommand,ICommand applyProjectColorMigrationCommand,ICommand importMasterColorCommand,ICommand exportMasterColorCommand)
 {PreviewMasterColorCommand=previewMasterColorCommand;SaveMasterColorCommand=saveMasterColorCommand;PreviewProjectColorMigrationCommand=previewProjectColorMigrationCommand;ApplyProjectColorMigrationCommand=applyProjectColorMigrationCommand;ImportMasterColorCommand=importMasterColorCommand;ExportMasterColorCommand=exportMasterColorCommand;}
 /// <summary>
 /// Built once per instance from the canonical palette created for TenantId.None.
 /// </summary>
 public IReadOnlyList<string>PaletteChoices{get;}=PmColorPaletteV1.CreateCanonical(TenantId.None).Tokens.Select(x=>x.Token).ToArray();
 /// <summary>
 /// Assigning the same token does nothing; a new token x rewrites the labels to "x / Light" and "x
 /// / Dark", then refreshes command availability.
 /// </summary>
 public string TargetDisplay{get=>_target;set=>Set(ref _target,value);} public string SelectedPaletteToken{get=>_selected;set{if(Set(ref _selected,value)){LightPreviewLabel=value+" / Light";DarkPreviewLabel=value+" / Dark";NotifyCommands();}}}
 public bool InheritParent{get=>_inherit;set{if(Set(ref _inherit,value))NotifyCommands();}} public string StatusMessage{get=>_status;private set=>Set(ref _status,value);} public string ImpactSummary{get=>_impact;private set=>Set(ref _impact,value);} public string LightPreviewLabel{get=>_light;private set=>Set(ref _light,value);} public string DarkPreviewLabel{get=>_dark;private set=>Set(ref _dark,value);}
 /// <summary>
 /// Read-only snapshots of CanExecute(null); the UI sees new values only when NotifyCommands raises
 /// their names.
 /// </summary>
 public bool CanPreview=>PreviewMasterColorCommand.CanExecute(null);public bool CanSave=>SaveMasterColorCommand.CanExecute(null);public bool CanPreviewMigration=>PreviewProjectColorMigrationCommand.CanExecute(null);public bool CanApplyMigration=>ApplyProjectColorMigrationCommand.CanExecute(null);public bool CanImport=>ImportMasterColorCommand.CanExecute(null);public bool CanExport=>ExportMasterColorCommand.CanExecute(null);
 public void ShowPreview(string impact,bool valid){StatusMessage=valid?"Light・Dark・High Contrastを検証済みです。":"previewを適用できません。";ImpactSummary=impact;NotifyCommands();}
 /// <summary>
 /// Known codes map to fixed messages and any other code falls back to a generic message that
 /// includes the code name; ImpactSummary is left unchanged.
 /// </summary>
 public void ShowFailure(PmMasterColorFailureCode code){StatusMessage=code switch{PmMasterColorFailureCode.StalePreview=>"元データが変わりました。再previewしてください。",PmMasterColorFailureCode.RawColorRejected=>"色コードの直接入力はできません。定義済み配色を選択してください。",PmMasterColorFailureCode.ContrastFailure=>"文字を読めるコントラストを満たしません。",PmMasterColorFailureCode.PartialWritePrevented=>"保存を中止し、既存設定を維持しました。",_=>$"操作できません: {code}"};NotifyCommands();}
 /// <summary>
 /// Set compares with object.Equals and returns whether it stored the value, so callers run
 /// follow-up work only on a real change.
 /// </summary>
 private void NotifyCommands(){foreach(var n in new[]{nameof(CanPreview),nameof(CanSave),nameof(CanPreviewMigration),nameof(CanApplyMigration),nameof(CanImport),nameof(CanExport)})Notify(n);}bool Set<T>(ref T f,T v,[CallerMemberName]string? n=null){if(Equals(f,v))return false;f=v;Notify(n);return true;}void Notify([CallerMemberName]string? n=null)=>PropertyChanged?.Invoke(this,new(n));
}
