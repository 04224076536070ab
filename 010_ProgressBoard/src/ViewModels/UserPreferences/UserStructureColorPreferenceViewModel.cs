/*
 * Edits one user's structure color preference. The scope decides which target kinds are allowed, a
 * target and a palette token are chosen, and the Can flags combine target validity with each
 * command's CanExecute. Changing the scope resets the kind and clears the target, and changing the
 * kind clears the target. Both paths end in ValidateTarget, which sets the validation text and
 * re-raises the Can flags. SetTargets filters the supplied targets, Apply loads a preference view,
 * and ShowFailure maps a string code to status text.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ProgressBoard.Application.Master;
using ProgressBoard.Domain.Master;

namespace ProgressBoard.ViewModels.UserPreferences;
public sealed class UserStructureColorPreferenceViewModel : INotifyPropertyChanged
{
    public IReadOnlyList<StructureColorPreferenceScope> ScopeChoices{get;} = Enum.GetValues<StructureColorPreferenceScope>();
    /// <summary>
    /// The choices come from the canonical palette created for TenantId.None, taking only each
    /// entry's token string.
    /// </summary>
    public IReadOnlyList<string> PaletteChoices{get;} = PmColorPaletteV1.CreateCanonical(Core.Identity.TenantId.None).Tokens.Select(x=>x.Token).ToArray();
    public IReadOnlyList<StructureColorTarget> TargetChoices{get;private set;}=Array.Empty<StructureColorTarget>();
    public UserStructureColorPreferenceViewModel(ICommand previewMyStructureColorCommand,ICommand saveMyStructureColorCommand,ICommand resetMyStructureColorCommand){PreviewMyStructureColorCommand=previewMyStructureColorCommand;SaveMyStructureColorCommand=saveMyStructureColorCommand;ResetMyStructureColorCommand=resetMyStructureColorCommand;}
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Only CurrentProject gets the entity kinds; every other scope value, TenantAllMyProjects
    /// included, gets the master kinds.
    /// </summary>
    public IReadOnlyList<StructureColorTargetKind> AllowedTargetKinds=>SelectedScope!=StructureColorPreferenceScope.CurrentProject?new[]{StructureColorTargetKind.MajorMaster,StructureColorTargetKind.MiddleMaster}:new[]{StructureColorTargetKind.MajorEntity,StructureColorTargetKind.MiddleEntity};
    public ICommand PreviewMyStructureColorCommand{get;}public ICommand SaveMyStructureColorCommand{get;}public ICommand ResetMyStructureColorCommand{get;}
    StructureColorPreferenceScope _scope;public StructureColorPreferenceScope SelectedScope{get=>_scope;set{
        // The kind is reassigned first, which itself clears the target and validates.
        // AllowedTargetKinds is computed, so it is raised by hand. Reselecting the same scope does
        // nothing, because Set returns false.
        if(Set(ref _scope,value)){SelectedTargetKind=value==StructureColorPreferenceScope.CurrentProject?StructureColorTargetKind.MajorEntity:StructureColorTargetKind.MajorMaster;SelectedTarget=null;Notify(nameof(AllowedTargetKinds));ValidateTarget();}}}
    StructureColorTargetKind _kind=StructureColorTargetKind.MajorEntity;public StructureColorTargetKind SelectedTargetKind{get=>_kind;set{if(Set(ref _kind,value)){SelectedTarget=null;ValidateTarget();}}}
    StructureColorTarget? _target;public StructureColorTarget? SelectedTarget{get=>_target;set{if(Set(ref _target,value))ValidateTarget();}}
    /// <summary>
    /// A token change only re-raises the Can flags; the target is not validated again.
    /// </summary>
    string _token="pm.structure.slate";public string SelectedPaletteToken{get=>_token;set{if(Set(ref _token,value))NotifyCommands();}}
    string _effective="現在の表示色を読込中です。";public string EffectiveDisplay{get=>_effective;private set=>Set(ref _effective,value);}
    string _fallback="優先順: このProject → 全Project共通 → Projectの構造色";public string FallbackDisplay{get=>_fallback;private set=>Set(ref _fallback,value);}    string _status="変更前に表示を確認してください。";public string StatusMessage{get=>_status;private set=>Set(ref _status,value);}
    string _targetValidation="対象を選択してください。";public string TargetValidationMessage{get=>_targetValidation;private set=>Set(ref _targetValidation,value);}
    /// <summary>
    /// CanReset also needs _hasPreference, which only Apply sets, so Reset stays off until a view
    /// is loaded.
    /// </summary>
    public bool CanPreview=>ValidTarget&&PreviewMyStructureColorCommand.CanExecute(null);public bool CanSave=>ValidTarget&&SaveMyStructureColorCommand.CanExecute(null);public bool CanReset=>ValidTarget&&_hasPreference&&ResetMyStructureColorCommand.CanExecute(null);
    bool _hasPreference;bool _customTarget;
    /// <summary>
    /// Requires a non-empty id, a kind equal to the selected kind and, for a custom target, any
    /// scope other than TenantAllMyProjects.
    /// </summary>
    bool ValidTarget=>SelectedTarget is{} t&&t.TargetId!=Guid.Empty&&t.Kind==SelectedTargetKind&&(!_customTarget||SelectedScope!=StructureColorPreferenceScope.TenantAllMyProjects);
    /// <summary>
    /// Filters with the scope current at the call and removes duplicates by the target type's
    /// equality. A later scope change does not filter TargetChoices again.
    /// </summary>
    public void SetTargets(IReadOnlyList<StructureColorTarget> targets,bool selectedIsCustom){TargetChoices=targets.Where(x=>AllowedTargetKinds.Contains(x.Kind)&&x.TargetId!=Guid.Empty).Distinct().ToArray();Notify(nameof(TargetChoices));_customTarget=selectedIsCustom;ValidateTarget();}
    public void Apply(UserStructureColorPreferenceView view){
        // The kind is set before the target, because the kind setter clears the target and would
        // otherwise wipe the value assigned on the next line.
        SelectedTargetKind=view.RequestedTarget.Kind;
        SelectedTarget=view.RequestedTarget;
        // Reads the layer that belongs to the selected scope: the project entry for CurrentProject
        // and the tenant default for any other scope.
        _hasPreference=SelectedScope==StructureColorPreferenceScope.CurrentProject?view.CurrentProject is not null:view.TenantDefault is not null;
        SelectedPaletteToken=view.EffectivePaletteToken;
        EffectiveDisplay=$"有効色: {view.EffectivePaletteToken} / {view.EffectiveSource}。警告色とOS強制配色はこれより優先されます。";
        // A layer that is null is shown as a placeholder word, and the snapshot token is always
        // shown.
        FallbackDisplay=$"優先順: Current {view.CurrentProject?.PaletteToken??"未設定"} → Tenant {view.TenantDefault?.PaletteToken??"未設定"} → Snapshot {view.ProjectSnapshotToken}";
        StatusMessage=SelectedScope==StructureColorPreferenceScope.TenantAllMyProjects?"全Project共通設定を戻しても、このProject固有設定は変更しません。":"本人のこのProject設定だけを表示しています。";
        // Runs again because the target setter validated before _hasPreference was updated, so
        // CanReset would otherwise still reflect the old value.
        ValidateTarget();
    }
    /// <summary>
    /// "StaleVersion" and "StalePreference" share one message, and any other code gets the generic
    /// text. NotifyCommands lets bindings requery CanExecute.
    /// </summary>
    public void ShowFailure(string code){StatusMessage=code switch{"PermissionDenied"=>"このProjectを閲覧する権限がありません。","StaleVersion" or "StalePreference"=>"設定が更新されています。再読込してください。","TargetRequired"=>"対象IDが空です。対象を選択してください。","TargetScopeMismatch"=>"適用範囲と対象種別が一致しません。","CustomTenantTargetDenied"=>"個別名称は全Project共通には設定できません。このProjectだけを選んでください。","DuplicateActivePreference"=>"有効な設定が重複しています。安全のため変更を停止しました。",_=>"変更できません。入力は保持され、他ユーザーの設定は変わりません。"};NotifyCommands();}
    void ValidateTarget()
    {
        // The checks run in order: custom target with tenant scope, then missing target or empty
        // id, then kind mismatch. For example, a custom target under TenantAllMyProjects gets the
        // first message even when no target is selected.
        TargetValidationMessage=_customTarget&&SelectedScope==StructureColorPreferenceScope.TenantAllMyProjects?"個別名称は全Project共通に設定できません。CurrentProjectを選択してください。":SelectedTarget is null||SelectedTarget.TargetId==Guid.Empty?"対象を1件選択してください。":!AllowedTargetKinds.Contains(SelectedTarget.Kind)||SelectedTarget.Kind!=SelectedTargetKind?"適用範囲と対象種別が一致しません。":"対象を検証済みです。";
        NotifyCommands();
    }
    void NotifyCommands(){foreach(var n in new[]{nameof(CanPreview),nameof(CanSave),nameof(CanReset)})Notify(n);}    bool Set<T>(ref T f,T v,[CallerMemberName]string? n=null){if(EqualityComparer<T>.Default.Equals(f,v))return false;f=v;Notify(n);return true;}void Notify([CallerMemberName]string? n=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(n));
}
