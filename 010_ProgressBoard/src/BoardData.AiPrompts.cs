/*
 * Keeps a catalog of AI prompts stored as a board extension and decides whether a prompt's text
 * may be handed out. Read and Write round-trip the catalog state through BoardExtensionState under
 * a fixed key. TryPublish validates a command and inserts or replaces a record in the state object
 * it is given, so callers must Write that state back afterwards. Resolve checks a single record
 * against the caller's tenant, screen and capability.
 */
namespace ProgressBoard;

public sealed record AiPromptPublishCommand(
    Guid PromptId,string TenantId,string Name,string PromptText,
    string ScreenId,string RequiredCapability,bool Enabled,Guid OperationId,int ExpectedVersion);
public sealed record AiPromptAccess(string TenantId,int UserId,string ScreenId,string Capability);
public sealed record AiPromptResolution(AiPromptResolveCode Code,string PromptText,AiPromptAccess Access);
public sealed class AiPromptRecord
{
 public Guid PromptId{get;init;}
 public string TenantId{get;init;}="";
 public string Name{get;init;}="";
 public string PromptText{get;init;}="";
 public string ScreenId{get;init;}="";
 public string RequiredCapability{get;init;}="";
 public bool Enabled{get;init;}
 public int Version{get;init;}
 public Guid OperationId{get;init;}
}
public static class AiPromptCatalog
{
 public const string ExtensionKey="\u004E\u0057\u0053_\u0041\u0049\u30D7\u30ED\u30F3\u30D7\u30C8_v1";
 public static AiPromptCatalogState Read(BoardData board)=>
  BoardExtensionState.ReadExtension<AiPromptCatalogState>(board,ExtensionKey);
 public static void Write(BoardData board,AiPromptCatalogState state)=>
  BoardExtensionState.WriteExtension(board,ExtensionKey,state);
 /// <summary>
 /// Checks run in order: administrator, trimmed field limits, credential words, replay, then
 /// version. Each rejection returns false before the state list is touched.
 /// </summary>
 public static bool TryPublish(
  AiPromptCatalogState state,AiPromptPublishCommand command,bool isAdministrator,
  out AiPromptRecord record,out string error)
 {
  ArgumentNullException.ThrowIfNull(state);ArgumentNullException.ThrowIfNull(command);
  record=new AiPromptRecord();
  if(!isAdministrator){error="AIプロンプトは管理者だけが変更できます。";return false;}
  string tenant=(command.TenantId??"").Trim(),name=(command.Name??"").Trim(),
   text=command.PromptText??"",screen=(command.ScreenId??"").Trim(),
   capability=(command.RequiredCapability??"").Trim();
  // Name must be 1 to 120 characters after trimming. The prompt text is not trimmed and must be 1
  // to 8000 characters.
  if(tenant.Length==0||name.Length is<1 or>120||text.Length is<1 or>8000||screen.Length==0||
   capability.Length==0||command.OperationId==Guid.Empty)
  {error="AIプロンプトのtenant・名称・本文・画面・権限・操作識別子を確認してください。";return false;}
  if(text.Contains("password",StringComparison.OrdinalIgnoreCase)||
   text.Contains("api key",StringComparison.OrdinalIgnoreCase)||
   text.Contains("secret=",StringComparison.OrdinalIgnoreCase))
  {error="AIプロンプトへ資格情報を保存できません。";return false;}
  // A retried command with the same OperationId in the same tenant returns the stored record
  // before any version check, so a replay after success is not reported as a conflict.
  var idem=state.Prompts.SingleOrDefault(x=>x.OperationId==command.OperationId&&x.TenantId==tenant);
  if(idem is not null){record=idem;error="";return true;}
  // An empty PromptId means create. A non-empty one must match a prompt in this tenant, otherwise
  // the caller is asked to reload.
  var current=command.PromptId==Guid.Empty?null:
   state.Prompts.SingleOrDefault(x=>x.PromptId==command.PromptId&&x.TenantId==tenant);
  if(command.PromptId!=Guid.Empty&&current is null)
  {error="AIプロンプトを再読込してください。";return false;}
  if(current is not null&&current.Version!=command.ExpectedVersion)
  {error="AIプロンプトが更新されています。再読込してください。";return false;}
  // A new prompt gets version 1. Updating version 3 with ExpectedVersion 3 keeps the PromptId and
  // stores version 4.
  record=new AiPromptRecord
  {PromptId=current?.PromptId??Guid.NewGuid(),TenantId=tenant,Name=name,PromptText=text,
   ScreenId=screen,RequiredCapability=capability,Enabled=command.Enabled,
   Version=(current?.Version??0)+1,OperationId=command.OperationId};
  // The old record is removed before the new one is added, so the replaced version is not kept
  // alongside it.
  if(current is not null)state.Prompts.Remove(current);
  state.Prompts.Add(record);error="";return true;
 }
 /// <summary>
 /// The first failing check in order (tenant, enabled, screen, capability) sets the code and leaves
 /// the text empty. Comparisons are ordinal, so a capability of "Edit" against "edit" is denied.
 /// </summary>
 public static AiPromptResolution Resolve(AiPromptRecord record,AiPromptAccess access)
 {
  ArgumentNullException.ThrowIfNull(record);ArgumentNullException.ThrowIfNull(access);
  if(!string.Equals(record.TenantId,access.TenantId,StringComparison.Ordinal))
   return new(AiPromptResolveCode.TenantDenied,"",access);
  if(!record.Enabled)return new(AiPromptResolveCode.Disabled,"",access);
  if(!string.Equals(record.ScreenId,access.ScreenId,StringComparison.Ordinal))
   return new(AiPromptResolveCode.ScreenDenied,"",access);
  if(!string.Equals(record.RequiredCapability,access.Capability,StringComparison.Ordinal))
   return new(AiPromptResolveCode.CapabilityDenied,"",access);
  return new(AiPromptResolveCode.Allowed,record.PromptText,access);
 }
}
