/*
 * Records tenant-scoped master and customer authority selections in SQLite, and later checks that
 * a receipt issued for one still matches the stored row. On the store side, the canonical payload
 * is hashed into a fingerprint and upserted inside a serializable transaction. The version rises
 * only when the fingerprint or status changes, and each receipt is valid for five minutes. The
 * verifier re-reads the same table. It accepts a receipt only if it is unexpired and well formed,
 * and its version, fingerprint and Active status equal the current row.
 */
using System.Security.Cryptography; using System.Text;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Project; using ProgressBoard.Core.Identity; using ProgressBoard.Domain.Common;
namespace ProgressBoard.Infrastructure.Project;
public sealed class SqliteProjectCreationAuthorityStore
{ private readonly Func<SqliteConnection> factory; private readonly Func<DateTimeOffset> utcNow; public SqliteProjectCreationAuthorityStore(Func<SqliteConnection> connectionFactory,Func<DateTimeOffset>? clock=null){factory=connectionFactory??throw new ArgumentNullException(nameof(connectionFactory));utcNow=clock??(()=>DateTimeOffset.UtcNow);}
/// <summary>
/// The master id comes from the stable key alone, so the same key gives the same id in every
/// tenant, while the fingerprint also covers the tenant and the payload.
/// </summary>
public ProjectMasterSelectionReceipt SynchronizeMaster(TenantId tenant,string stableKey,string canonicalPayload){Validate(tenant,stableKey,canonicalPayload);var id=new ResourceId(StableGuid("master",stableKey));var now=utcNow().ToUniversalTime();var fp=Hash("master",tenant.Value.ToString("D"),stableKey,canonicalPayload);long v=Synchronize("project_master_authority","master_item_id",tenant,id.Value.ToString("D"),fp,now);return new(tenant,id,new EntityVersion(v),fp,now.AddMinutes(5));}
/// <summary>
/// The customer id is stored as given, and active decides the stored status. A receipt is still
/// returned for an inactive authority, but the verifier rejects it.
/// </summary>
public CustomerAuthoritySelectionReceipt SynchronizeCustomer(TenantId tenant,string authorityId,string canonicalPayload,bool active){Validate(tenant,authorityId,canonicalPayload);var now=utcNow().ToUniversalTime();var fp=Hash("customer",tenant.Value.ToString("D"),authorityId,canonicalPayload);long v=Synchronize("project_customer_authority","customer_authority_id",tenant,authorityId,fp,now,active);return new(tenant,authorityId,new EntityVersion(v),fp,active,now.AddMinutes(5));}
/// <summary>
/// The read and the write share one serializable, non-deferred transaction, so two callers cannot
/// both read the old version and then write the same next one.
/// </summary>
private long Synchronize(string table,string idColumn,TenantId tenant,string id,string fp,DateTimeOffset now,bool active=true){using var c=factory();SqliteConnectionOpen.EnsureOpen(c);SqliteProjectAuthoritySchema.Ensure(c);using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable,false);long version=0;string? oldFp=null,oldStatus=null;
using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText=$"SELECT version,fingerprint,status FROM {table} WHERE tenant_id=$t AND {idColumn}=$id";q.Parameters.AddWithValue("$t",tenant.Value.ToString("D"));q.Parameters.AddWithValue("$id",id);using var r=q.ExecuteReader();if(r.Read()){version=r.GetInt64(0);oldFp=r.GetString(1);oldStatus=r.GetString(2);}}
// Version 0 means no row was read. With no row the version is 1. A row at 3 with the same
// fingerprint and status stays at 3, while a changed payload or an Active to Inactive switch makes
// it 4.
string status=active?"Active":"Inactive";if(version==0)version=1;else if(oldFp!=fp||oldStatus!=status)version++;
// Timestamps are stored as round-trip ISO 8601 strings.
using(var u=c.CreateCommand()){u.Transaction=tx;u.CommandText=$"INSERT INTO {table}(tenant_id,{idColumn},version,fingerprint,status,updated_at_utc) VALUES($t,$id,$v,$fp,$s,$at) ON CONFLICT(tenant_id,{idColumn}) DO UPDATE SET version=excluded.version,fingerprint=excluded.fingerprint,status=excluded.status,updated_at_utc=excluded.updated_at_utc";u.Parameters.AddWithValue("$t",tenant.Value.ToString("D"));u.Parameters.AddWithValue("$id",id);u.Parameters.AddWithValue("$v",version);u.Parameters.AddWithValue("$fp",fp);u.Parameters.AddWithValue("$s",status);u.Parameters.AddWithValue("$at",now.ToString("O"));u.ExecuteNonQuery();}
tx.Commit();return version;}
/// <summary>
/// Rejects the empty tenant and a blank key or payload with the same ArgumentException.
/// </summary>
private static void Validate(TenantId tenant,string key,string payload){ if(tenant.IsNone||string.IsNullOrWhiteSpace(key)||string.IsNullOrWhiteSpace(payload))throw new ArgumentException("authority"); }
/// <summary>
/// Joining the parts with newlines keeps them apart. The leading kind label keeps master and
/// customer fingerprints different even when the other inputs match.
/// </summary>
private static string Hash(params string[] values)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",values))));
/// <summary>
/// Takes the first 16 bytes of a SHA-256 over the fixed prefix, the kind and the trimmed key, then
/// sets the RFC 4122 version-4 nibble and variant bits. A key therefore maps to the same Guid
/// whatever surrounding whitespace it has.
/// </summary>
private static Guid StableGuid(string kind,string key){var hash=SHA256.HashData(Encoding.UTF8.GetBytes("brilevio/project/"+kind+"/"+key.Trim()));Span<byte> bytes=stackalloc byte[16];hash.AsSpan(0,16).CopyTo(bytes);bytes[6]=(byte)(bytes[6]&0x0F|0x40);bytes[8]=(byte)(bytes[8]&0x3F|0x80);return new Guid(bytes);}}

public sealed class SqliteProjectCreationReceiptVerifier : IProjectCreationReceiptVerifier
{private readonly Func<SqliteConnection> factory; public SqliteProjectCreationReceiptVerifier(Func<SqliteConnection> connectionFactory)=>factory=connectionFactory??throw new ArgumentNullException(nameof(connectionFactory));
/// <summary>
/// The in-memory checks run first, so the database is read only for a receipt that matches the
/// tenant, has a positive version and a canonical fingerprint, and has not expired at now.
/// </summary>
public bool Verify(ProjectMasterSelectionReceipt? receipt,TenantId tenant,DateTimeOffset now){if(receipt is null||receipt.TenantId!=tenant||tenant.IsNone||receipt.MasterItemId.IsNone||receipt.MasterVersion.Value<=0||!Canonical(receipt.Fingerprint)||receipt.ExpiresAtUtc<=now)return false;return Current("project_master_authority","master_item_id",tenant,receipt.MasterItemId.Value.ToString("D"),receipt.MasterVersion.Value,receipt.Fingerprint);}
/// <summary>
/// Same checks as for the master receipt, plus the receipt itself must say active.
/// </summary>
public bool Verify(CustomerAuthoritySelectionReceipt? receipt,TenantId tenant,DateTimeOffset now){if(receipt is null||receipt.TenantId!=tenant||tenant.IsNone||string.IsNullOrWhiteSpace(receipt.CustomerAuthorityId)||receipt.CustomerVersion.Value<=0||!receipt.IsActive||!Canonical(receipt.Fingerprint)||receipt.ExpiresAtUtc<=now)return false;return Current("project_customer_authority","customer_authority_id",tenant,receipt.CustomerAuthorityId,receipt.CustomerVersion.Value,receipt.Fingerprint);}
/// <summary>
/// Any exception, such as a failed connection or query, returns false, so an error reads as an
/// invalid receipt. A single read needs no transaction.
/// </summary>
private bool Current(string table,string idColumn,TenantId tenant,string id,long version,string fingerprint){try{using var c=factory();SqliteConnectionOpen.EnsureOpen(c);SqliteProjectAuthoritySchema.Ensure(c);using var q=c.CreateCommand();q.CommandText=$"SELECT version,fingerprint,status FROM {table} WHERE tenant_id=$tenant AND {idColumn}=$id";q.Parameters.AddWithValue("$tenant",tenant.Value.ToString("D"));q.Parameters.AddWithValue("$id",id);using var r=q.ExecuteReader();return r.Read()&&r.GetInt64(0)==version&&string.Equals(r.GetString(1),fingerprint,StringComparison.Ordinal)&&string.Equals(r.GetString(2),"Active",StringComparison.Ordinal);}catch{return false;}}
/// <summary>
/// Accepts exactly 64 uppercase hex digits, the form Convert.ToHexString gives for a SHA-256 hash,
/// so lowercase fingerprints fail.
/// </summary>
private static bool Canonical(string? value)=>value is {Length:64}&&value.All(c=>c is>='0' and<='9'||c is>='A' and<='F');}
