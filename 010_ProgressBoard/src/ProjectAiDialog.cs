/*
 * Holds the progress-step master, which is read from and written to a JSON file in a given folder,
 * and two senders that take a project question to an AI workspace. LoadWithStatus reads that file.
 * When the file is absent, it writes the built-in defaults. When the file is unreadable, it shows
 * the defaults as temporary. When the file loads, it puts the default required steps back in and
 * saves only if that changed anything. Both save paths write through NonDestructiveFile.WriteText
 * with a callback that re-reads the written file. The senders report expected failures as a result
 * record with a user message instead of an answer.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LandeRia;

namespace ProgressBoard;
public sealed class DataFileChangedException(string message) : IOException(message);
public sealed class ProjectDeletedException(string message) : IOException(message);
public sealed class CompanyFolderMovedException(string message) : IOException(message);
public sealed class LedgerMissingException(string message) : IOException(message);
public sealed class ProgressStep
{ [JsonPropertyName("ID")] public string Id { get; set; } = ""; [JsonPropertyName("名前")] public string Name { get; set; } = "";
[JsonPropertyName("色")] public string Color { get; set; } = "#BBD7F0"; [JsonPropertyName("文字色")] public string TextColor { get; set; } = "#FFFFFF";
[JsonPropertyName("並び順")] public int Order { get; set; } [JsonPropertyName("説明")] public string Description { get; set; } = "";
[JsonPropertyName("使う")] public bool IsEnabled { get; set; } = true; [JsonPropertyName("進捗に数える")] public bool CountsToProgress { get; set; } = true;
[JsonPropertyName("外せない")] public bool IsRequired { get; set; }
/// <summary>
/// JsonExtensionData keeps unknown JSON properties of a step, so they are written back on save
/// instead of being dropped.
/// </summary>
[JsonExtensionData] public Dictionary<string, JsonElement>? AdditionalData { get; set; } }
public sealed class ProgressStepSettings
{ public const string FileName = "進捗項目.json";
[JsonExtensionData] public Dictionary<string, JsonElement>? AdditionalData { get; set; }
[JsonPropertyName("進捗項目")] public List<ProgressStep> Steps { get; set; } = [];
[JsonPropertyName("ペンディング件数を出す")] public bool ShowPending { get; set; } = true;
[JsonPropertyName("ペンディングの色")] public string PendingColor { get; set; } = "#B42323";
[JsonPropertyName("全体進捗の色")] public string OverallColor { get; set; } = "#BBDCF3";
/// <summary>
/// Keeps only enabled steps with a non-blank Id, ordered by Order and then Name. LoadWithStatus
/// treats an empty result here as unusable data.
/// </summary>
public IReadOnlyList<ProgressStep> ActiveSteps => Steps
    .Where(static s => s.IsEnabled && !string.IsNullOrWhiteSpace(s.Id))
    .OrderBy(s => s.Order).ThenBy(s => s.Name).ToList();
public IReadOnlyList<string> RequiredStepIds=> Steps
    .Where(static s=>s.IsRequired && !string.IsNullOrWhiteSpace(s.Id)).OrderBy(s=>s.Order)
    .Select(s=>s.Id).ToList();
public bool IsRequired(string id)=> Find(id)?.IsRequired == true;
/// <summary>
/// A step id that is not found counts toward progress, because null != false is true. IsRequired
/// above treats an unknown id as not required.
/// </summary>
public bool CountsToProgress(string id)=> Find(id)?.CountsToProgress != false;
/// <summary>
/// Required ids come first, in Order, followed by the given ids in input order, skipping blanks and
/// case-insensitive duplicates. For example, required ["base"] with ids ["spec","BASE",""] gives
/// ["base","spec"]. Null ids gives only the required ids.
/// </summary>
public IReadOnlyList<string> WithRequired(IEnumerable<string> ids) { var result=new List<string>(RequiredStepIds); foreach(var id in
    ids??[]) if(!string.IsNullOrWhiteSpace(id) && !result.Any(x=>string.Equals(x,id,StringComparison.OrdinalIgnoreCase))) result.Add(id);
    return result; }
public ProgressStep? Find(string id) => Steps.FirstOrDefault(s => string.Equals(s.Id,id,StringComparison.OrdinalIgnoreCase));
public string NameOf(string id)=> Find(id)?.Name ?? id;
/// <summary>
/// Of these, only "base" is required, and it does not count toward progress. It is the step that
/// the method below restores into loaded settings.
/// </summary>
public static ProgressStepSettings Default() => new() { Steps =
[
   new ProgressStep{ Id="base", Name="基本情報", Color="#EFF1F4", TextColor="#123A5E",
        Order=0, Description="この案件について分かっていることを、まずここへ入れてください",
        CountsToProgress=false, IsRequired=true },
    new ProgressStep{ Id="spec", Name="仕様設計", Color="#D6E9F7", TextColor="#123A5E",
        Order=1, Description="何を作るかが決まっているか" },
    new ProgressStep{ Id="ui", Name="画面設計", Color="#A9CFEC", TextColor="#123A5E",
        Order=2, Description="画面の形が決まっているか" },
    new ProgressStep{ Id="code", Name="プログラム構築", Color="#5CA3D6", TextColor="#FFFFFF",
        Order=3, Description="作り込みがどこまで進んだか" },
    new ProgressStep{ Id="test", Name="TEST状況", Color="#0B76C4", TextColor="#FFFFFF",
        Order=4, Description="検査がどこまで通ったか" }
] };
/// <summary>
/// If the file exists and has an active step, the loaded settings are returned as non-temporary.
/// Any failure while reading or parsing it, or a file with no active step, gives temporary defaults
/// and writes nothing. readText replaces only the read; File.Exists still checks the real disk.
/// </summary>
public static LoadResult LoadWithStatus(string folder,
    Func<string,string>? readText = null)
{ var path=Path.Combine(folder,FileName); readText??=File.ReadAllText; try {
    if(File.Exists(path)){ var loaded=JsonSerializer.Deserialize<ProgressStepSettings>(
        readText(path));
        if(loaded!=null && loaded.ActiveSteps.Count>0)
        { return new(外せない項目を足す(loaded,folder),false,""); }
        // Thrown so that an empty or null result ends in the same temporary-defaults branch as a
        // parse error.
        throw new InvalidDataException("進捗項目マスタの内容を確認できませんでした。");}
    } catch(Exception) { return new(Default(),true,"★進捗項目マスタを読み込めないため、"
        +"既定値を仮表示しています。保存はできません。原本を管理者が確認してから"
        +"［再度開く］をお試しください。"); }
    // Reached only when the file does not exist. The defaults become permanent unless SaveStrict
    // throws.
    var s=Default(); try{ SaveStrict(folder,s); return new(s,false,"");}catch(Exception)
    { return new(s,true,"★進捗項目マスタを準備できないため、既定値を仮表示しています。"
        +"保存はできません。保存先を管理者が確認してから［再度開く］をお試しください。"); }
}
/// <summary>
/// Drops IsTemporary and the message, so callers cannot tell stored settings from fallback
/// defaults.
/// </summary>
public static ProgressStepSettings Load(string folder)=>LoadWithStatus(folder).Value;
private static ProgressStepSettings 外せない項目を足す(ProgressStepSettings loaded,string folder)
{
    // For each required default step: if it is missing, a copy is inserted at index 0. If it is
    // present, it is forced back to required and enabled, and its existing name and colours are
    // kept.
    var changed=false; foreach(var required in Default().Steps.Where(x=>x.IsRequired))
    { var current=loaded.Find(required.Id);
    if(current==null){ loaded.Steps.Insert(0,new ProgressStep{ Id=required.Id,
        Name=required.Name, Color=required.Color, TextColor=required.TextColor,
        Order=required.Order, Description=required.Description, IsEnabled=true,
        CountsToProgress=required.CountsToProgress, IsRequired=true }); changed=true;}
    else { if(!current.IsRequired){current.IsRequired=true;changed=true;}
    if(!current.IsEnabled){current.IsEnabled=true;changed=true;}}}
    // Saves only when something was repaired, and uses TrySave so that a failed write still
    // returns the repaired settings in memory.
    if(changed) TrySave(folder,loaded); return loaded;
}
/// <summary>
/// Swallows every exception, including serialization errors and a failed re-read check, so the
/// caller gets no signal that the save did not happen.
/// </summary>
public static void TrySave(string folder, ProgressStepSettings settings)
{ try{ var json=JsonSerializer.Serialize(settings,new JsonSerializerOptions
            { WriteIndented=true,Encoder=System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping});
        var path = Path.Combine(folder,FileName);
        // The callback deserializes the file at the path it is given and throws if the result is
        // null, for example when the file contains only JSON null.
        NonDestructiveFile.WriteText(path, json, "進捗項目設定更新前", value=>{
            if(JsonSerializer.Deserialize<ProgressStepSettings>(File.ReadAllText(value))==null)
                throw new InvalidDataException("進捗項目設定を確認できませんでした。");});
    } catch (Exception) { }
}

/// <summary>
/// Writes the same way as TrySave but lets exceptions through. LoadWithStatus depends on this to
/// mark the defaults as temporary when it cannot create the file.
/// </summary>
public static void SaveStrict(string folder, ProgressStepSettings settings)
{ var json=JsonSerializer.Serialize(settings,new JsonSerializerOptions
        { WriteIndented=true,Encoder=System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping});
  NonDestructiveFile.WriteText(Path.Combine(folder,FileName),json,"進捗項目設定更新前",
      value=>{if(JsonSerializer.Deserialize<ProgressStepSettings>(File.ReadAllText(value))==null)
          throw new InvalidDataException("進捗項目設定を確認できませんでした。");});
}
/// <summary>
/// When IsTemporary is true, Value holds the defaults for display only, and UserMessage tells the
/// user that saving is unavailable.
/// </summary>
public sealed record LoadResult(ProgressStepSettings Value,bool IsTemporary,
    string UserMessage);
}
public sealed record ProjectAiImage(string MediaType, string Base64);
public sealed record ProjectAiChatSendResult(bool Sent, string SafeMessage, string Answer = "");
/// <summary>
/// Used when no provider is set. It never sends, and it returns Sent=false with a message saying
/// nothing was transmitted.
/// </summary>
public sealed class UnavailableProjectAiChatSender:IProjectAiChatSender
{public Task<ProjectAiChatSendResult>SendAsync(ProjectData project,string question,System.Threading.CancellationToken cancellationToken,IReadOnlyList<ProjectAiImage>?images=null)
=>Task.FromResult(new ProjectAiChatSendResult(false,"AI providerは未設定です。入力内容とProjectデータは送信していません。",""));}
public sealed class AuthorizedProjectAiChatSender(
    ProgressBoard.Application.Ai.IAiWorkspaceCommands commands,
    Func<Guid,ProgressBoard.Application.Common.CommandContext> contextFactory,
    Func<Guid,ProgressBoard.Application.Ai.AiProviderId?> providerFactory) : IProjectAiChatSender
{public async Task<ProjectAiChatSendResult> SendAsync(ProjectData project,string question,System.Threading.CancellationToken cancellationToken,IReadOnlyList<ProjectAiImage>? images=null)
{if(images is{Count:>0}) return new(false,"画像付きAIは現在の中継設定では利用できません。画像も入力も送信していません。","");
 var id=project?.ProjectId??Guid.Empty;
 if(id==Guid.Empty||string.IsNullOrWhiteSpace(question)) return new(false,"AI相談の対象または内容を確認してください。","");
 var ctx=contextFactory(id); var provider=providerFactory(id);
 // The context's project scope must equal the requested project id, so a context built for another
 // project is refused before sending.
 if(ctx==null||provider is null||ctx.Screen.Scope.Project.Value!=id) return new(false,"AI利用の権限またはProject範囲を確認できません。送信していません。","");
 ProgressBoard.Application.Common.ServiceResult<ProgressBoard.Application.Ai.AiWorkspaceSnapshot> result;
 // The question is trimmed before sending. The provider comes from the factory, not from the
 // caller.
 try{result=await commands.SendPromptAsync(new ProgressBoard.Application.Ai.SendAiPromptCommand(ctx,provider.Value,
     question.Trim()),cancellationToken);
 }catch(OperationCanceledException){return new(false,"AI送信を取り消しました。","");}catch(TimeoutException){return new(false,"AI応答が時間切れです。","");}catch{return new(false,"AI実行結果を確認できません。","");}
     if(result is ProgressBoard.Application.Common.ServiceSucceeded<ProgressBoard.Application.Ai.AiWorkspaceSnapshot>{Value:var snap})
     {var answer=snap.Answers.FirstOrDefault(x=>x.ProviderId==provider.Value)?.AnswerText??"";return new(true,"",answer);}
     // Maps non-success results to messages. The not-configured validation code reuses the same
     // text as the unavailable sender, and any other result gets a generic message.
     var message=result is ProgressBoard.Application.Common.ServiceCancelled<ProgressBoard.Application.Ai.AiWorkspaceSnapshot
     >?"AI送信を取り消しました。":
result is ProgressBoard.Application.Common.ServiceAuthorityUnavailable<ProgressBoard.Application.Ai.AiWorkspaceSnapshot
     >?"AI利用は許可されていません。":
result is ProgressBoard.Application.Common.ServiceValidationFailed<ProgressBoard.Application.Ai.AiWorkspaceSnapshot
     >{Failure.Code:"AI-PROVIDER-NOT-CONFIGURED"}?"AI providerは未設定です。入力内容とProjectデータは送信していません。":"AIを利用できません。";
     return new(false,message,"");
}
}
