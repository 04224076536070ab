using System.Security.Cryptography;
using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LandeRia.Storage;

namespace PrineRel;
/// <summary>送信直前にUIで明示した対象だけへ短時間有効な送信権を発行する。</summary>
public sealed class SendConfirmationService{
    /// <summary>
    /// isAuthorized is checked again at the start of both Issue and Execute, so a lost login is
    /// rejected before any token or OperationId is touched.
    /// </summary>
    private readonly Func<bool> isAuthorized; private readonly string operationPath;
    /// <summary>
    /// operations holds every consumed OperationId and is loaded once from operationPath. gate
    /// guards both operations and grants.
    /// </summary>
    private readonly HashSet<string> operations;private readonly object gate=new();
    /// <summary>
    /// Maps a one-time hex token to the case and version it was issued for. Ordinal matching means
    /// the token must come back exactly as issued.
    /// </summary>
    private readonly Dictionary<string,Grant> grants=new(StringComparer.Ordinal);
    private sealed record Grant(string CaseId,string ExpectedVersion,DateTimeOffset ExpiresAt);
    public SendConfirmationService(Func<bool> isAuthorized,string operationPath){this.isAuthorized=isAuthorized;this.operationPath=operationPath;
        Directory.CreateDirectory(Path.GetDirectoryName(operationPath)!);
        // A missing file, or a file whose JSON is literally null, starts with an empty set.
        operations=File.Exists(operationPath)?JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(operationPath))??[]:[];}
    /// <summary>人間の送信ボタンで呼ぶ。暗黙更新や時間経過だけでは使えない。</summary>
    public SendConfirmation Issue(string caseId,string expectedVersion){EnsureAuthorized();
        if(string.IsNullOrWhiteSpace(caseId)||string.IsNullOrWhiteSpace(expectedVersion))throw new InvalidDataException("送信対象とVersionを指定してください。");
        // 32 random bytes become a 64-character hex token. The grant expires two minutes after
        // issue.
        var token=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));var expires=DateTimeOffset.UtcNow.AddMinutes(2);
        // The expiry is returned in round-trip "O" format, so the UI can show the exact UTC
        // deadline.
        lock(gate)grants[token]=new(caseId,expectedVersion,expires);return new SendConfirmation(token,caseId,expectedVersion,expires.ToString("O"));}
    /// <summary>確認は原子的に消費し、OperationIdを永続登録してから送信する。</summary>
    public MailCase Execute(string caseId,ConfirmedSendRequest request,ReplyDeliveryService delivery){EnsureAuthorized();
        if(string.IsNullOrWhiteSpace(request.OperationId))throw new InvalidDataException("OperationIdを指定してください。");
        // A reused OperationId is rejected before the token is looked at, so that token is left in
        // grants.
        lock(gate){if(operations.Contains(request.OperationId))throw new InvalidOperationException("同じ送信操作は再実行できません。");
            // Remove runs before the expiry check, so an expired token is consumed anyway and the
            // user must press send again to get a new Issue.
            if(!grants.Remove(request.ConfirmationToken,out var grant)||grant.ExpiresAt<DateTimeOffset.UtcNow)throw new InvalidOperationException("送信確認がありません。内容を確認してから、もう一度送信してください。");
            // A case or version mismatch also comes after removal, so the token cannot be retried
            // against the right target.
            if(!string.Equals(grant.CaseId,caseId,StringComparison.Ordinal)||!string.Equals(grant.ExpectedVersion,request.ExpectedVersion,StringComparison.Ordinal))throw new InvalidOperationException("送信確認の対象またはVersionが一致しません。");
            // The OperationId is added and written to disk before Send runs. If delivery then
            // fails, the same OperationId still stays blocked.
            operations.Add(request.OperationId);
            // The set is written to a temp file first and then moved over the old one, so
            // operationPath holds either the old or the new full set.
            var temp=operationPath+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(operations),new UTF8Encoding(false));File.Move(temp,operationPath,true);}
        // Send runs outside the lock, so a slow delivery does not block other Issue or Execute
        // calls.
        return delivery.Send(caseId,request.ExpectedVersion);}
    private void EnsureAuthorized(){if(!isAuthorized())throw new InvalidOperationException("共通ログインのsessionまたはAIメール利用権を再確認できません。共通ログインから開き直してください。");}
}
/// <summary>開いている間も無通信にせず、既定間隔で受信を確認する。</summary>
public sealed class CommunicationSyncWorker:Microsoft.Extensions.Hosting.BackgroundService{
    private CommunicationService service;private IMailAdapter adapter;
    private Microsoft.Extensions.Logging.ILogger<CommunicationSyncWorker> log;private MailAllowanceGate allowance;
    public CommunicationSyncWorker(CommunicationService service,IMailAdapter adapter,Microsoft.Extensions.Logging.ILogger<CommunicationSyncWorker> log,MailAllowanceGate allowance){this.service=service;this.adapter=adapter;this.log=log;this.allowance=allowance;}
    /// <summary>起動時と5分ごとに3か月履歴を確認し、失敗しても画面とOutlook保存済み履歴は残す。</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken){
        // For any other adapter kind the method returns at once and no sync ever runs.
        if(adapter.Kind!="outlook-local")return;
        using var timer=new PeriodicTimer(TimeSpan.FromMinutes(5));
        // A do-while runs the first sync at startup and then once per five-minute tick, until the
        // timer wait stops or stoppingToken cancels it.
        do{
            // Without allowance the run is only logged and skipped, and the loop waits for the
            // next tick.
            if(!allowance.MayStartNewWork())log.LogInformation("Communication sync skipped: allowance not confirmed.");
            else try{service.Sync();}catch(Exception ex){log.LogWarning(ex,"Three-month communication sync failed; existing history was retained.");}
        }while(await timer.WaitForNextTickAsync(stoppingToken));
    }
}
/// <summary>会社のAIの決まり。取得できない時は文字列を作らない。</summary>
public static class CompanyPromptGate{
    public const string Unavailable="会社のAIの決まりを確認できません。少し待ってから、もう一度お試しください。";
    /// <summary>取得に失敗した時は成功扱いにせず、利用者向けの言葉を返す。</summary>
    public static async Task<(bool ok,string prompt,string error)> ReadAsync(ICompanyPromptProvider provider,CancellationToken cancel){
        // A null prompt counts as failure. Any exception becomes the Unavailable message, except
        // cancellation that the caller's own token requested, which is rethrown.
        try{var prompt=await provider.GetAsync(cancel);return prompt is null?(false,"",Unavailable):(true,prompt,"");}
        catch(OperationCanceledException)when(cancel.IsCancellationRequested){throw;}catch(Exception){return (false,"",Unavailable);}
    }
}
/// <summary>メモリ上の固定値を返す。</summary>
public sealed class SyntheticCompanyPromptProvider(string prompt):ICompanyPromptProvider{
    public Task<string?> GetAsync(CancellationToken cancel)=>Task.FromResult<string?>(prompt);
}
/// <summary>NWS本体へ現在のsession/device情報を送り、有効な指示だけ返す。</summary>
public sealed class CentralCompanyPromptProvider(IHttpClientFactory clients,CentralLoginAccessor login):ICompanyPromptProvider{
    /// <summary>
    /// Missing login values throw here, and ReadAsync turns that into Unavailable.
    /// </summary>
    public async Task<string?> GetAsync(CancellationToken cancel){var v=login.Values??throw new InvalidOperationException("共通ログイン情報を確認できません。");
        var request=new{v.SessionHandle,v.TenantId,v.UserId,v.DeviceId,v.SessionGeneration,v.DeviceGeneration,AppId="customer-mail-ai"};
        // Posts to the named client "brilevio-server". HTTP, TaskCanceled and JSON errors are
        // rethrown as InvalidOperationException with the original error inside.
        try{using var response=await clients.CreateClient("brilevio-server").PostAsJsonAsync("/api/v3/ai-prompts/effective",request,cancel);
            if(!response.IsSuccessStatusCode)throw new InvalidOperationException("NWSサーバーが会社のAIの決まりを返しませんでした。");
            var receipt=await response.Content.ReadFromJsonAsync<CompanyPromptReceipt>(cancel);
            // A prompt is returned only when Allowed is true, Prompt is not null and AppId is
            // exactly "brilevio.customer-mail-ai".
            return receipt is not null&&receipt.Allowed&&receipt.Prompt is not null&&receipt.AppId=="brilevio.customer-mail-ai"?receipt.Prompt:throw new InvalidOperationException("会社のAIの決まりを確認できません。");}
        catch(Exception ex)when(ex is HttpRequestException or TaskCanceledException or JsonException){throw new InvalidOperationException("NWSサーバーへ接続できません。",ex);}
    }
}
/// <summary>NWS本体の権限・AppId・PromptHashを含む現在の受領情報。</summary>
public sealed record CompanyPromptReceipt(bool Allowed,string Code,string AppId,long Version,string? Prompt,string? PromptHash);
/// <summary>特定取引先の上書き指示。</summary>
public sealed record CustomerPrompt(string UserId,string PartnerId,string Text,string UpdatedAtUtc,int Version=1);
/// <summary>Versionは保存した時刻ではなく連番。</summary>
public sealed class CustomerPromptStore{
    private readonly string path;
    /// <summary>編集画面で見せる、日本語の言い換え。技術語は書かない。</summary>
    public const string UnreadableEditText="取引先ごとの指示のファイルを読めません（ファイルは書き換えていません）。続く時は、会社の管理者にご連絡ください。";
    /// <summary>返信案を作る時の言葉。作成は止めず、指示ないまま進むと伝える。</summary>
    public const string UnreadableText="取引先ごとの指示のファイルを読めません。今回は指示なしで返信案を作ります（ファイルは書き換えていません）。";
    /// <summary>
    /// Every file access takes gate first and then LocalFileGate.Acquire(path), in that order.
    /// </summary>
    private readonly object gate=new();
    public CustomerPromptStore(string path){this.path=path;Directory.CreateDirectory(Path.GetDirectoryName(path)!);}
    /// <summary>壊れたファイルか。</summary>
    public bool Unreadable { get { lock(gate){ using var _=LocalFileGate.Acquire(path);
        // Only JsonException counts as unreadable; other I/O errors still propagate.
        try{Load();return false;}catch(JsonException){return true;}}} }
    public CustomerPrompt? Get(string userId,string partnerId){
        try{return GetCore(userId,partnerId);}
        catch(JsonException){return null;}}
    private CustomerPrompt? GetCore(string userId, string partnerId){ lock(gate){ using var _=LocalFileGate.Acquire(path);
        // Highest Version wins. Ties fall back to UpdatedAtUtc, whose UTC "O" strings sort by time
        // under Ordinal comparison.
        return Load().Where(x=>x.UserId==userId&&x.PartnerId==partnerId).OrderByDescending(x=>x.Version).ThenByDescending(x=>x.UpdatedAtUtc,StringComparer.Ordinal).FirstOrDefault();} }
    public CustomerPrompt Save(string userId,string partnerId,string text){
        if(string.IsNullOrWhiteSpace(userId)||string.IsNullOrWhiteSpace(partnerId))throw new InvalidDataException("社員と取引先を確認できません。");
        // The length is checked before Trim, so surrounding whitespace counts toward the 4000
        // limit.
        if(text.Length>4000)throw new InvalidDataException("取引先ごとの指示は4000文字以内にしてください。");
        lock(gate){using var _=LocalFileGate.Acquire(path);
        List<CustomerPrompt> all;
        try{all=Load();}
        catch(JsonException){throw new InvalidDataException("取引先ごとの指示のファイルを読めないため、保存しませんでした（ファイルは書き換えていません）。");}
        // Per user and partner, existing versions 1 and 2 give 3. With no entries, DefaultIfEmpty
        // yields 0, so the first save gets 1.
        var next=(all.Where(x=>x.UserId==userId&&x.PartnerId==partnerId).Select(x=>x.Version).DefaultIfEmpty().Max())+1;
        var prompt=new CustomerPrompt(userId,partnerId,text.Trim(),DateTimeOffset.UtcNow.ToString("O"),next);
        // Older entries stay in the file; each save appends and rewrites the whole list through a
        // temp file.
        all.Add(prompt);var temp=path+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(all,Json),new UTF8Encoding(false));
        LocalFileGate.Replace(temp,path);return prompt;}
    }
    /// <summary>ファイルを触れない時は呼ばない（返信案作成のプレビュー）— Unreadableを先に見る。</summary>
    public T WithCurrent<T>(string userId,string partnerId,Func<CustomerPrompt?,T> action){
        // action runs while both gates are held, so other store calls wait until it returns.
        lock(gate){using var _=LocalFileGate.Acquire(path);
            CustomerPrompt? current;
            // Unlike Get, a corrupt file throws JsonException straight to the caller here.
            current=Load().Where(x=>x.UserId==userId&&x.PartnerId==partnerId)
                .OrderByDescending(x=>x.Version).ThenByDescending(x=>x.UpdatedAtUtc,StringComparer.Ordinal).FirstOrDefault();
            return action(current);
        }
    }
    /// <summary>
    /// A missing file loads as empty, while JSON null throws JsonException and is treated as
    /// unreadable. The Json options apply both when reading and when writing.
    /// </summary>
    private List<CustomerPrompt> Load()=>File.Exists(path)?JsonSerializer.Deserialize<List<CustomerPrompt>>(File.ReadAllText(path),Json)
        ?? throw new JsonException("指示のファイルの中身が null")
        :[];private static readonly JsonSerializerOptions Json=new() { WriteIndented=true };
}
