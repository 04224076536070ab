/*
 * Sends confirmed replies with an optional notification mail, and keeps a three-month history of
 * mail activity for project members to build per-address summaries. ReplyDeliveryService refuses
 * unconfirmed sends and passes confirmed ones to ManualSendService. After that it attempts at most
 * one notification per case and records either the notification's message id or its error.
 * CommunicationService reads activities for the distinct member addresses and merges them into
 * CommunicationStore. It then summarises them from the stored list, newest first. The store locks
 * every read and merge, and rewrites its JSON file through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using LandeRia;

namespace PrineRel;

public sealed record SendConfirmation(string ConfirmationToken,string CaseId,string ExpectedVersion,string ExpiresAtUtc);
/// <summary>
/// The id is "a09-send-" plus the first 32 lowercase hex characters of the SHA-256 digest, so any
/// OperationId gives a 41-character id.
/// </summary>
public sealed record ConfirmedSendRequest(string ConfirmationToken,string OperationId,string ExpectedVersion)
{
    /// <summary>The same operation always names the same message, so a replay finds the first send.</summary>
    public string FixedMessageId=>"a09-send-"+Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(OperationId??""))).ToLowerInvariant()[..32];
}
public sealed class ReplyDeliveryService
{
    readonly CaseStore caseStore;readonly AutoReplySettingsStore settingsStore;readonly IMailAdapter mailAdapter;
    public ReplyDeliveryService(CaseStore cases,AutoReplySettingsStore settings,IMailAdapter adapter){caseStore=cases;settingsStore=settings;mailAdapter=adapter;}
    /// <summary>
    /// Always throws, whatever the arguments, so every send must go through SendConfirmed with a
    /// confirmation request.
    /// </summary>
    public MailCase Send(string caseId,string? expectedVersion=null)
        => throw new InvalidOperationException("送信前確認がありません。返信案を確認してから送信してください。");

    public MailCase SendConfirmed(string caseId,ConfirmedSendRequest request,ManualSendService confirmation,Func<MailCase,OutboundMailPreview,bool> allowRecipients,Func<string,bool>? allowNotification=null)
    {
        // The reply itself is sent here, and any exception from Execute propagates before
        // notification is considered.
        var sent=confirmation.Execute(caseId,request,allowRecipients);
        var settings=settingsStore.Get();
        // A non-null NotificationMessageId means a notification was already recorded, so repeating
        // the call does not mail the notification address twice.
        if(settings.NotificationEnabled&&!string.IsNullOrWhiteSpace(settings.NotificationEmail)&&sent.NotificationMessageId==null)
        {
            var body=$"AIメールから返信しました。\n\n相手先: {sent.From}\n件名: {sent.Subject}\n\n返信内容:\n{sent.Draft}";
            try
            {
                // A missing or refusing callback throws into the catch below, so the refusal is
                // stored as the case's notification error instead of failing the already-sent
                // reply.
                if(allowNotification==null||!allowNotification(settings.NotificationEmail))throw new InvalidOperationException("通知先の許可を確認できないため通知は送りませんでした。返信の送信結果は保持されています。");
                var notificationMessageId=mailAdapter.SendMessage(settings.NotificationEmail,"【AIメール送信通知】"+sent.Subject,body);
                sent=caseStore.RecordNotification(caseId,notificationMessageId,null);
            }catch(Exception ex){sent=caseStore.RecordNotification(caseId,null,ex.Message);}
        }
        return sent;
    }
}

public sealed record CommunicationSummary(string EmailAddress,string DisplayName,string ProjectName,string State,string? LastDirection,string? LastSubject,string? LastOccurredAtUtc,int ActivityCount,string? SyncFailure);

public sealed class CommunicationStore
{
    static readonly JsonSerializerOptions Json=new(){WriteIndented=true};readonly string path;readonly object gate=new();
    public CommunicationStore(string path){this.path=path;Directory.CreateDirectory(Path.GetDirectoryName(path)!);}
    /// <summary>
    /// The three-month window is applied on read as well, and entries whose timestamp does not
    /// parse are dropped.
    /// </summary>
    public IReadOnlyList<MailActivity> All(){lock(gate)return Load().Where(x=>DateTimeOffset.TryParse(x.OccurredAtUtc,out var d)&&d>=DateTimeOffset.UtcNow.AddMonths(-3)).OrderByDescending(x=>x.OccurredAtUtc).ToArray();}
    public int Merge(IEnumerable<MailActivity> values)
    {
        lock(gate)
        {
            var cutoff=DateTimeOffset.UtcNow.AddMonths(-3);
            // Stored entries older than the cutoff are pruned on every merge, and ToDictionary
            // throws if the file holds a MessageId twice.
            var existing=Load().Where(x=>DateTimeOffset.TryParse(x.OccurredAtUtc,out var d)&&d>=cutoff).ToDictionary(x=>x.MessageId,StringComparer.Ordinal);
            // TryAdd keeps the stored entry on a repeated MessageId. For example, with 5 incoming
            // entries where 2 are already stored and 1 is older than the cutoff, the method
            // returns 2.
            var added=0;foreach(var x in values)if(DateTimeOffset.TryParse(x.OccurredAtUtc,out var d)&&d>=cutoff&&existing.TryAdd(x.MessageId,x))added++;
            Save(existing.Values.OrderByDescending(x=>x.OccurredAtUtc).ToList());return added;
        }
    }
    List<MailActivity> Load()=>File.Exists(path)?JsonSerializer.Deserialize<List<MailActivity>>(File.ReadAllText(path),Json)??[]:[];
    /// <summary>
    /// Writing to a temporary file and then moving it over the target leaves the previous file
    /// intact if serialisation or the write fails.
    /// </summary>
    void Save(List<MailActivity> all){var tmp=path+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(all,Json),new System.Text.UTF8Encoding(false));File.Move(tmp,path,true);}
}

public sealed class CommunicationService
{
    ProjectStore projectStore;CommunicationStore historyStore;IMailAdapter mailAdapter;
    public CommunicationService(ProjectStore projects,CommunicationStore history,IMailAdapter adapter){projectStore=projects;historyStore=history;mailAdapter=adapter;}
    public object Sync()
    {
        mailAdapter.EnsureAvailable();
        // Matching is case-insensitive, so a member who belongs to two projects is queried only
        // once.
        var addresses=projectStore.All().SelectMany(x=>x.Members).Select(x=>x.EmailAddress).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var activities=mailAdapter.ReadActivities(addresses,DateTimeOffset.UtcNow.AddMonths(-3));
        // The saved count covers only activities new to the store, so it can be lower than
        // fetched.
        return new{recipients=addresses.Length,fetched=activities.Count,saved=historyStore.Merge(activities),months=3,source=mailAdapter.Kind};
    }
    public IReadOnlyList<CommunicationSummary> Summaries()
    {
        var activities=historyStore.All();
        return projectStore.All().SelectMany(p=>p.Members.Select(m=>(project:p,member:m)))
            .GroupBy(x=>x.member.EmailAddress,StringComparer.OrdinalIgnoreCase)
            .Select(group=>{
                // All returns the newest entry first, so FirstOrDefault yields the latest activity
                // for the address.
                var last=activities.FirstOrDefault(x=>string.Equals(x.EmailAddress,group.Key,StringComparison.OrdinalIgnoreCase));
                var count=activities.Count(x=>string.Equals(x.EmailAddress,group.Key,StringComparison.OrdinalIgnoreCase));
                // Any direction other than "received" is treated as sent by the user and awaiting
                // a reply.
                var state=last==null?"履歴未取得":last.Direction=="received"?"相手から返信あり":"本人が送信済み・相手の返信待ち";
                return new CommunicationSummary(group.Key,group.First().member.DisplayName,string.Join("、",group.Select(x=>x.project.Name).Distinct()),state,last?.Direction,last?.Subject,last?.OccurredAtUtc,count,null);
            })
            .OrderByDescending(x=>x.LastOccurredAtUtc)
            .ToArray();
    }
}
