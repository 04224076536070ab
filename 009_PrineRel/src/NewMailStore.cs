/*
 * Keeps new-mail drafts as a JSON list in one file and deleted drafts in a sibling trash file.
 * Every read and write runs under both an in-process lock and a LocalFileGate lock on the main
 * path. UpdatedAtUtc doubles as an optimistic version: Update, SendApproved and Delete (when given
 * a version) compare it with the caller's value and throw DraftConflictException on a mismatch.
 * Writes go to a .tmp file first and are then swapped in with LocalFileGate.Replace.
 */
using System.Text.Json;
using LandeRia.Storage;

namespace PrineRel;
public sealed record NewMailDraft(string DraftId,string To,string Cc,string Bcc,string Subject,string Body,bool IsPeerTest,string? PartnerId,string UpdatedAtUtc,string State="drafted",string? Receipt=null);
public sealed record NewMailInput(string To,string Cc,string Bcc,string Subject,string Body,bool IsPeerTest,string? PartnerId=null);
public sealed class NewMailStore
{
    private readonly string path;private readonly object gate=new();
    private static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
    public NewMailStore(string path){this.path=path;Directory.CreateDirectory(Path.GetDirectoryName(path)!);}

    public IReadOnlyList<NewMailDraft> All(){lock(gate)using(LocalFileGate.Acquire(path))return Load();}
    public NewMailDraft Create(NewMailInput input)
    {
        Validate(input);
        lock(gate)using(LocalFileGate.Acquire(path)){var list=Load();
        // Peer-test drafts drop PartnerId, null Cc and Bcc become empty strings, and Body is kept
        // untrimmed.
        var d=new NewMailDraft(Guid.NewGuid().ToString("N"),input.To.Trim(),input.Cc?.Trim()??"",input.Bcc?.Trim()??"",input.Subject.Trim(),input.Body,input.IsPeerTest,input.IsPeerTest?null:input.PartnerId?.Trim(),DateTimeOffset.UtcNow.ToString("O"));
        list.Add(d);Save(list);return d;}
    }
    public NewMailDraft Update(string draftId,string expectedVersion,NewMailInput input)
    {
        Validate(input);
        lock(gate)using(LocalFileGate.Acquire(path)){var list=Load();var i=list.FindIndex(x=>x.DraftId==draftId);if(i<0)throw new KeyNotFoundException(draftId);
        // Besides a version mismatch, a draft that already has a receipt or is no longer "drafted"
        // cannot be edited.
        if(list[i].UpdatedAtUtc!=expectedVersion||list[i].Receipt!=null||list[i].State!="drafted")throw new DraftConflictException("下書きが更新済みか、送信操作が行われています。開き直してください。");
        list[i]=list[i] with{To=input.To.Trim(),Cc=input.Cc?.Trim()??"",Bcc=input.Bcc?.Trim()??"",Subject=input.Subject.Trim(),Body=input.Body,IsPeerTest=input.IsPeerTest,PartnerId=input.IsPeerTest?null:input.PartnerId?.Trim(),UpdatedAtUtc=DateTimeOffset.UtcNow.ToString("O")};Save(list);return list[i];}
    }
    /// <summary>
    /// Runs before any lock is taken. It rejects a blank To, Subject or Body, a subject over 300
    /// characters or containing a line break, a body over 100000 characters, or a PartnerId over
    /// 100 characters, then passes Body to CaseStore.Guard.
    /// </summary>
    static void Validate(NewMailInput input){if(string.IsNullOrWhiteSpace(input.To)||string.IsNullOrWhiteSpace(input.Subject)||string.IsNullOrWhiteSpace(input.Body)||input.Subject.Length>300||input.Body.Length>100000||input.Subject.Contains('\r')||input.Subject.Contains('\n')||input.PartnerId?.Length>100)throw new InvalidDataException("宛先・件名・本文を確認してください。件名は300字、本文は10万字以内です。");CaseStore.Guard(input.Body);}
    public NewMailDraft SendApproved(string draftId,string version,Func<NewMailDraft,string> send)
    {
        lock(gate)using(LocalFileGate.Acquire(path)){var list=Load();var i=list.FindIndex(x=>x.DraftId==draftId);if(i<0)throw new KeyNotFoundException(draftId);var d=list[i];
        if(d.UpdatedAtUtc!=version||d.Receipt!=null||d.State!="drafted")throw new DraftConflictException("新規メールの下書きが更新されています。送信前確認からやり直してください。");
        // send runs while both locks are held, so other calls on this store wait for it. A receipt
        // starting with "outlook-status-unknown" records "send-status-unknown", and any other
        // receipt records "sent". If send throws, nothing is saved.
        var receipt=send(d);list[i]=d with{Receipt=receipt,State=receipt.StartsWith("outlook-status-unknown",StringComparison.Ordinal)?"send-status-unknown":"sent",UpdatedAtUtc=DateTimeOffset.UtcNow.ToString("O")};Save(list);return list[i];}
    }
    /// <summary>
    /// The trash file has no lock of its own and is guarded by the main path's gate.
    /// </summary>
    string TrashPath=>path+".一時保存.json";
    public sealed record TrashedDraft(NewMailDraft Draft,string DeletedAtUtc);
    List<TrashedDraft> LoadTrash(){return File.Exists(TrashPath)?JsonSerializer.Deserialize<List<TrashedDraft>>(File.ReadAllText(TrashPath),Json)??[]:[];}
    void SaveTrash(List<TrashedDraft> trash){var tmp=TrashPath+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(trash,Json),new System.Text.UTF8Encoding(false));LocalFileGate.Replace(tmp,TrashPath);}
    public IReadOnlyList<TrashedDraft> Trash(){lock(gate)using(LocalFileGate.Acquire(path))return LoadTrash();}
    public void Delete(string draftId,string? expectedVersion)
    {
        lock(gate)using(LocalFileGate.Acquire(path)){var list=Load();var i=list.FindIndex(x=>x.DraftId==draftId);if(i<0)throw new KeyNotFoundException(draftId);
        // A null expectedVersion skips the check, so even a sent draft can be deleted.
        if(expectedVersion!=null&&list[i].UpdatedAtUtc!=expectedVersion)throw new DraftConflictException("下書きが更新されています。開き直してから削除してください。");
        // An older trash entry with the same id is replaced. Trash is saved before the list, so a
        // failure in between leaves the draft in both files.
        var trash=LoadTrash();trash.RemoveAll(x=>x.Draft.DraftId==draftId);trash.Add(new(list[i],DateTimeOffset.UtcNow.ToString("O")));SaveTrash(trash);
        list.RemoveAt(i);Save(list);}
    }
    public NewMailDraft Restore(string draftId)
    {
        lock(gate)using(LocalFileGate.Acquire(path)){var trash=LoadTrash();var hit=trash.FirstOrDefault(x=>x.Draft.DraftId==draftId)??throw new KeyNotFoundException(draftId);
        // If the draft is still in the list, only the trash entry is dropped. Otherwise the
        // restored copy gets a fresh UpdatedAtUtc, so versions held from before the delete no
        // longer match.
        var list=Load();if(!list.Any(x=>x.DraftId==draftId)){list.Add(hit.Draft with{UpdatedAtUtc=DateTimeOffset.UtcNow.ToString("O")});Save(list);}
        trash.Remove(hit);SaveTrash(trash);return list.Single(x=>x.DraftId==draftId);}
    }
    /// <summary>
    /// A missing file or a JSON null yields an empty list.
    /// </summary>
    List<NewMailDraft> Load()=>File.Exists(path)?JsonSerializer.Deserialize<List<NewMailDraft>>(File.ReadAllText(path),Json)??[]:[];
    void Save(List<NewMailDraft> all){var tmp=path+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(all,Json),new System.Text.UTF8Encoding(false));LocalFileGate.Replace(tmp,path);}
}
