/*
 * Queues customer-support requests as entries in one JSON file per folder and returns a receipt ID
 * for each. A process-wide verified identity is also kept here for callers to set and read.
 * Enqueue loads the whole document and reuses the entry for a repeated operation ID. Otherwise it
 * appends an entry whose tenant and user IDs are stored only as SHA-256 hashes, then rewrites the
 * file through a temporary copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ProgressBoard.Application.Kaishitsu;
public static class CustomerSupportIdentityAuthority {
    static CustomerSupportIdentity? verified;
    public static void ConfigureVerified(CustomerSupportIdentity identity){
        if(identity is null||!identity.IsValid) throw new ArgumentException("顧客番号authorityが不正です。");
        verified=identity;
    }
    public static CustomerSupportIdentity? Current()=>verified;
}
public static class CustomerSupportOutbox {
    public const string FileName="customer-support-outbox.json";
    static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
    public static CustomerSupportOutboxDocument Load(string folder){
        var path=Path.Combine(folder,FileName);if(!System.IO.File.Exists(path))return new();
        // Any read or parse failure becomes InvalidDataException; a JSON null yields an empty
        // document.
        try{return JsonSerializer.Deserialize<CustomerSupportOutboxDocument>(System.IO.File.ReadAllText(path),Json)??new();}catch{throw new InvalidDataException("顧客サポート受付箱を確認できません。");}
    }
    public static string Enqueue(string folder,CustomerSupportIdentity identity,string productKey,string screenId,string screenTitle,KaishitsuReceptionType type,string body,string operationId,DateTime at){
        if(string.IsNullOrWhiteSpace(folder)||identity is null||!identity.IsValid||string.IsNullOrWhiteSpace(productKey)||string.IsNullOrWhiteSpace(screenId)||string.IsNullOrWhiteSpace(body)||!Guid.TryParseExact(operationId,"N",out _))throw new ArgumentException("改質受付の本人・画面・内容を確認できません。");
        // SingleOrDefault throws if the file already holds two entries with this operation ID.
        Directory.CreateDirectory(folder);var document=Load(folder);var existing=document.Items.SingleOrDefault(x=>x.OperationId==operationId);
        // A retry must match on trimmed fields, but screen title and timestamp are not compared; a
        // match returns the first receipt unchanged.
        if(existing is not null){if(existing.CustomerNumber!=identity.CustomerNumber||existing.ProductKey!=productKey.Trim()||existing.ScreenId!=screenId.Trim()||existing.ReceptionType!=type.ToString()||existing.Body!=body.Trim())throw new InvalidOperationException("同じ操作番号の内容が一致しません。");return existing.ReceiptId;}
        // Format "N" guarantees 32 hex digits, so an ID beginning "a1b2c3d4" gives
        // KAI-yyyyMMdd-A1B2C3D4, dated from at.
        var receipt=$"KAI-{at:yyyyMMdd}-{operationId[..8].ToUpperInvariant()}";
        document.Items.Add(new(){ReceiptId=receipt,OperationId=operationId,CustomerNumber=identity.CustomerNumber,TenantReference=Reference(identity.TenantId),UserReference=Reference(identity.UserId),ProductKey=productKey.Trim(),ScreenId=screenId.Trim(),ScreenTitle=string.IsNullOrWhiteSpace(screenTitle)?screenId.Trim():screenTitle.Trim(),ReceptionType=type.ToString(),Body=body.Trim(),CreatedAt=at.ToString("yyyy-MM-ddTHH:mm:ss.fffK")});
        // The temporary name includes the operation ID, so concurrent enqueues with different IDs
        // write separate temp files.
        var path=Path.Combine(folder,FileName);var temp=path+"."+operationId+".tmp";
        // Move with overwrite replaces the old file in one step; the finally block deletes the
        // temp file when the write or move fails.
        try{System.IO.File.WriteAllText(temp,JsonSerializer.Serialize(document,Json),new UTF8Encoding(false));System.IO.File.Move(temp,path,true);}finally{if(System.IO.File.Exists(temp))System.IO.File.Delete(temp);}
        return receipt;
    }
    /// <summary>
    /// Hashes the hyphenated GUID text, giving 64 uppercase hex characters.
    /// </summary>
    static string Reference(Guid value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToString("D"))));
}
