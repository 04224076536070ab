/*
 * Stores each user's AI consultation questions in one JSON file and answers them through the chat
 * service. Begin records a question under its operation id. The service builds a prompt from the
 * screen context and the company consultation, then asks the AI. Finish stores the reply or the
 * failure reason on that entry. All file access goes through one lock, and every write replaces
 * the whole file.
 */
using System.Text;
using System.Text.Json;
using LandeRia.Storage;

namespace PrineRel;

public sealed record AiChatEntry(string ChatId,string OperationId,string AuthorUserId,string Question,string? Answer,string Status,string? Failure,string CreatedAtUtc,string? AnsweredAtUtc);
public sealed record AskAiChatRequest(string OperationId,string Question);

public sealed class AiChatStore
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented=true };
    /// <summary>
    /// The gate lock makes each read-modify-write of the file atomic within one instance; another
    /// instance on the same path has its own lock.
    /// </summary>
    private readonly string path; private readonly object gate=new();
    public AiChatStore(string path){this.path=path;Directory.CreateDirectory(Path.GetDirectoryName(path)!);}
    public IReadOnlyList<AiChatEntry> ForUser(string userId){lock(gate)return Read().Where(x=>x.AuthorUserId==userId).OrderBy(x=>x.CreatedAtUtc).ToArray();}
    public AiChatEntry Begin(AskAiChatRequest request,string userId){
        if(!Guid.TryParse(request.OperationId,out var operation)||operation==Guid.Empty)
            throw new InvalidDataException("質問操作を確認できません。画面を再表示してください。");
        var text=(request.Question??"").Trim();
        if(text.Length is < 1 or > 2000)throw new InvalidDataException("質問を1～2000文字で入力してください。");
        // A repeat with the same operation id from the same user returns the stored entry instead
        // of adding a second one, so resubmitting is harmless; changed text under that id is
        // rejected.
        lock(gate){var all=Read();var old=all.SingleOrDefault(x=>x.OperationId==request.OperationId&&x.AuthorUserId==userId);
            if(old is not null){if(old.Question!=text)throw new InvalidDataException("同じ質問操作で内容が変更されています。");return old;}
            // The round-trip "O" format in UTC has a fixed width and offset, so ForUser's string
            // ordering is chronological.
            var entry=new AiChatEntry(Guid.NewGuid().ToString("N"),request.OperationId,userId,text,null,"回答待ち",null,DateTimeOffset.UtcNow.ToString("O"),null);all.Add(entry);Write(all);return entry;}}
    public AiChatEntry Finish(string chatId,string userId,ServerDraftReply reply){
        lock(gate){var all=Read();var i=all.FindIndex(x=>x.ChatId==chatId&&x.AuthorUserId==userId);if(i<0)throw new KeyNotFoundException("質問が見つかりません。");
            // An answered entry is returned unchanged, so a duplicate or late reply cannot
            // overwrite its answer; an entry waiting for retry can be finished again.
            if(all[i].Status=="回答済み")return all[i];
            all[i]=all[i] with{Status=reply.Ok?"回答済み":"再試行待ち",Answer=reply.Ok?reply.Text:null,Failure=reply.Ok?null:reply.Reason,
                AnsweredAtUtc=reply.Ok?DateTimeOffset.UtcNow.ToString("O"):null};Write(all);return all[i];}}
    /// <summary>
    /// A missing file or a JSON null both read as an empty list.
    /// </summary>
    private List<AiChatEntry> Read()=>File.Exists(path)?JsonSerializer.Deserialize<List<AiChatEntry>>(File.ReadAllText(path),Json)??[]:[];
    /// <summary>
    /// The data is written to a .tmp file and then moved over the target, so the file is never left
    /// half-written; UTF-8 is written without a byte order mark.
    /// </summary>
    private void Write(List<AiChatEntry> entries){var temp=path+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(entries,Json),new UTF8Encoding(false));File.Move(temp,path,true);}
}

/// <summary>AI相談の応答側。利用を確かめてからの接続や、役割・利用者入力・画面文脈。</summary>
public sealed class SevenChatService(IxvoFenAsk ai,ScreenContextProvider contexts,
    CentralLoginAccessor login,SevenRequestFactory requestFactory,
    ICompanyPromptProvider companyPrompt)
{
    public const string ChatRole="あなたは、AIメールの画面の使い方の相談に答える係です。メールの返信案を作ったり、メールを送ったりはしません。日本語で短く答えてください。";
    public async Task<ServerDraftReply> AnswerAsync(string question,CancellationToken cancel)
    {
        var screenContext=contexts.Read("SCR-A10-009");
        var values=login.Values;
        // Missing login values stop the call unless test mode is on; in test mode the AI call
        // later uses a fixed session handle.
        if(values is null && !login.TestMode)return new ServerDraftReply(false,"","共通ログインの利用確認ができません。質問は保存されています。");
        // 会社の相談は、共通ログインの利用を確かめたあとにだけ読む。
        (bool ok,string consultation,string reason)=await CompanyPromptGate.ReadAsync(companyPrompt,cancel);
        // Every failure path returns Ok false and appends the same note that the question is
        // saved, because Begin has already stored it.
        if(!ok)return new ServerDraftReply(false,"",$"{reason} 質問は保存されています。");
        string context;
        try{context=requestFactory.Compose("SCR-A10-009",screenContext,
            "利用者からの質問:\n"+question+"\n\nこれは相談であり、メールの返信案や外部送信ではありません。",consultation);}
        catch(Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {return new ServerDraftReply(false,"",$"{ex.Message} 質問は保存されています。");}
        var reply=await ai.AskAsync(values?.SessionHandle??"seven-local-test",ChatRole,context,cancel);
        return reply.Ok
            ? reply
            : reply with{Reason=reply.Reason+" 質問は保存されています。"};
    }
}
