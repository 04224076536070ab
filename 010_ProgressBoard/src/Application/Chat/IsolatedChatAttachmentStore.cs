/*
 * Stores chat attachments on disk under root/tenant/project/thread/message, each as a content file
 * plus a JSON manifest holding the stored record and its expiry. Commit checks the draft,
 * signature, length and SHA-256 before writing; TryRead and PurgeExpired decide availability from
 * the manifest's expiry. Every time-dependent method first passes the caller's time through
 * TrustedNow, which keeps the latest time seen in a file under root, so the effective time does
 * not move backwards across calls or restarts.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ProgressBoard.Application.Chat;
/// <summary>保存時間固定の添付保管庫。</summary>
public sealed class IsolatedChatAttachmentStore
{
    /// <summary>
    /// Normalized once so every derived path starts from the same full root.
    /// </summary>
    private readonly string root;
    public IsolatedChatAttachmentStore(string root) => this.root=Path.GetFullPath(root);
    /// <summary>
    /// Returns only the last path component; Folder compares it with the original to reject names
    /// containing directory separators.
    /// </summary>
    static string SafeFileName(string name)=>Path.GetFileName(name);

    /// <summary>
    /// ThreadId is used raw as a folder name: "a/b" yields "b", which differs, so it throws. Guid
    /// parts use the "N" format, 32 hex digits without hyphens.
    /// </summary>
    private string Folder(ChatAttachmentIdentity id)=>id.ThreadId is "." or ".."||SafeFileName(id.ThreadId)!=id.ThreadId
        ? throw new InvalidOperationException("添付の識別子が不正です。")
        : Path.Combine(root,id.TenantId.ToString("N"),id.ProjectId.ToString("N"),id.ThreadId,id.MessageId.ToString("N"));
    /// <summary>
    /// The manifest shares the attachment id name with the content file but ends in .json.
    /// </summary>
    private string Manifest(ChatAttachmentIdentity id)=>Path.Combine(Folder(id),id.AttachmentId.ToString("N")+".json");

    /// <summary>消滅時刻を戻しうるユーザー変更可能な壁時計で判定しない（再起動間も単調増加）。</summary>
    private string ClockFile=>Path.Combine(root,".last-observed-utc");
    /// <summary>
    /// With 12:00 stored, an observed 11:00 returns 12:00 and writes nothing, while 13:00 is
    /// written and returned. A missing or unparsable file counts as MinValue.
    /// </summary>
    private DateTimeOffset TrustedNow(DateTimeOffset observed)
    {
        Directory.CreateDirectory(root);
        var previous=System.IO.File.Exists(ClockFile)&&DateTimeOffset.TryParse(System.IO.File.ReadAllText(ClockFile),out var parsed)
            ? parsed : DateTimeOffset.MinValue;
        var trusted=observed>previous?observed:previous;
        if(trusted>previous)System.IO.File.WriteAllText(ClockFile,trusted.ToString("O"));
        return trusted;
    }
    /// <summary>
    /// Kind and content type must pair, and the leading bytes must match a fixed signature for that
    /// type; any other pairing is rejected.
    /// </summary>
    private static bool MagicMatches(ChatAttachmentDraft draft,ReadOnlySpan<byte> bytes)=>draft.Kind switch
    {
        ChatAttachmentKind.Photo when draft.ContentType=="image/jpeg"=>bytes.Length>3&&bytes[0]==0xFF&&bytes[1]==0xD8&&bytes[2]==0xFF,
        ChatAttachmentKind.Photo when draft.ContentType=="image/png"=>bytes.Length>8&&bytes.Slice(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}),
        ChatAttachmentKind.Pdf when draft.ContentType=="application/pdf"=>bytes.Length>5&&bytes.Slice(0,5).SequenceEqual("%PDF-"u8),
        _=>false
    };
    public StoredChatAttachment Commit(ChatAttachmentDraft draft,ReadOnlySpan<byte> bytes,DateTimeOffset trustedNowUtc)
    {
        if(!ChatAttachmentPolicy.CanStage(draft,out var reason))throw new InvalidOperationException(reason);
        if(!MagicMatches(draft,bytes)||bytes.Length!=draft.Bytes||!string.Equals(ChatAttachmentPolicy.Sha256Of(bytes),draft.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("添付の内容確認に失敗しました。");
        // Taken only after validation, so a rejected draft does not advance the clock file.
        trustedNowUtc=TrustedNow(trustedNowUtc);
        // PDF kind gives .pdf; otherwise a PNG type gives .png and anything else .jpg.
        var extension=draft.Kind==ChatAttachmentKind.Pdf?".pdf":draft.ContentType=="image/png"?".png":".jpg";
        var folder=Folder(draft.Identity); Directory.CreateDirectory(folder);
        // Bytes go to a .pending file and are moved over the final name, so the final name never
        // holds partial data; the manifest is written last.
        var final=Path.Combine(folder,draft.Identity.AttachmentId.ToString("N")+extension)
            ;var pending=final+".pending";
        try
        {
            System.IO.File.WriteAllBytes(pending,bytes.ToArray());System.IO.File.Move(pending,final,true);
            // Only the file name is stored; readers resolve it against the attachment folder.
            var stored=new StoredChatAttachment(draft,trustedNowUtc,ChatAttachmentPolicy.ExpiresAtUtc(trustedNowUtc),Path.GetFileName(final));
            System.IO.File.WriteAllText(Manifest(draft.Identity),JsonSerializer.Serialize(stored));return stored;
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is rethrown.
            try{if(System.IO.File.Exists(pending))System.IO.File.Delete(pending);if(System.IO.File.Exists(final))System.IO.File.Delete(final);}catch{}throw;
        }
    }
    /// <summary>
    /// Returns false with the default reason for a missing or mismatched manifest or a missing
    /// content file; only expiry changes the reason. Expired files are left for PurgeExpired.
    /// </summary>
    public bool TryRead(ChatAttachmentIdentity id,DateTimeOffset trustedNowUtc,out byte[] bytes,out string reason)
    {
        bytes=Array.Empty<byte>();reason="添付が見つかりません。";trustedNowUtc=TrustedNow(trustedNowUtc);
        if(!System.IO.File.Exists(Manifest(id)))return false;
        var stored=JsonSerializer.Deserialize<StoredChatAttachment>(System.IO.File.ReadAllText(Manifest(id)));if(stored is null||stored.Draft.Identity!=id)return false;
        if(!ChatAttachmentPolicy.IsAvailable(stored.ExpiresAtUtc,trustedNowUtc)){reason="添付の保存期限（24時間）が過ぎました。";return false;}
        var file=Path.Combine(Folder(id),stored.RelativePath);if(!System.IO.File.Exists(file))return false;
        bytes=System.IO.File.ReadAllBytes(file);reason="";return true;
    }
    /// <summary>
    /// The id.* pattern covers the content, manifest and any leftover .pending file; files that
    /// cannot be deleted are skipped.
    /// </summary>
    public void Remove(ChatAttachmentIdentity id)
    {var f=Folder(id);if(!Directory.Exists(f))return;foreach(var file in Directory.EnumerateFiles(f,id.AttachmentId.ToString("N")+".*"))try{System.IO.File.Delete(file);}catch(IOException){}catch(UnauthorizedAccessException){}}
    /// <summary>
    /// Scans every manifest under root; a manifest that fails to read or parse is skipped. Content
    /// is deleted before its manifest, so an interrupted pass is retried next time.
    /// </summary>
    public void PurgeExpired(DateTimeOffset trustedNowUtc)
    {
        trustedNowUtc=TrustedNow(trustedNowUtc);if(!Directory.Exists(root))return;
        foreach(var manifest in Directory.EnumerateFiles(root,"*.json",SearchOption.AllDirectories))
        try
        {
            var stored=JsonSerializer.Deserialize<StoredChatAttachment>(System.IO.File.ReadAllText(manifest));if(stored is null||ChatAttachmentPolicy.IsAvailable(stored.ExpiresAtUtc,trustedNowUtc))continue;
            var file=Path.Combine(Path.GetDirectoryName(manifest)!,stored.RelativePath);if(System.IO.File.Exists(file))System.IO.File.Delete(file);System.IO.File.Delete(manifest);
        }catch{}
    }
}
