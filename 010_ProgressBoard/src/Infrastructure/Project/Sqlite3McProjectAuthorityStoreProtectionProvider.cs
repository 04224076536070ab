/*
 * Hands out access to an encrypted SQLite store for each tenant and resource. The store's 32-byte
 * key is generated once, kept on disk wrapped with machine-scope DPAPI, and bound to the tenant
 * and resource through the entropy. AcquireAsync checks that actor, session and scope agree,
 * restricts both folders to the current user, and loads or creates the key. It returns a Grant
 * carrying the database path, the hex key and a fingerprinted protection receipt, and Grant opens
 * a fresh keyed connection on each call. Failures give a null grant and leave the reason in
 * LastFailureCode.
 */
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Data.Sqlite;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;

namespace ProgressBoard.Infrastructure.Project;
public sealed class Sqlite3McProjectAuthorityStoreProtectionProvider : IProjectAuthorityStoreProtectionProvider
{
 private readonly Application.Folder.NewProjectActorContext actor;private readonly string dbRoot,keys;private readonly Func<DateTimeOffset> now;private readonly IProjectStoreKeyProtector protector;
 /// <summary>
 /// Both roots are normalised to full paths so the overlap checks in AcquireAsync compare like with
 /// like; a null root throws.
 /// </summary>
 public Sqlite3McProjectAuthorityStoreProtectionProvider(string databaseRoot,string keyRoot,Application.Folder.NewProjectActorContext actor,Func<DateTimeOffset>? clock=null,IProjectStoreKeyProtector? keyProtector=null){this.actor=actor;dbRoot=Path.GetFullPath(databaseRoot??throw new ArgumentNullException(nameof(databaseRoot)));keys=Path.GetFullPath(keyRoot??throw new ArgumentNullException(nameof(keyRoot)));now=clock??(()=>DateTimeOffset.UtcNow);protector=keyProtector??new WindowsDpapiProjectStoreKeyProtector();LastFailureCode="";}
 internal string LastFailureCode{get;private set;}
 public ValueTask<IProjectAuthorityStoreGrant?> AcquireAsync(ActiveSession session,ResourceKey scope,CancellationToken ct)
 {
  ct.ThrowIfCancellationRequested();
  // Returns no grant, without touching disk, in these cases: the actor or session is unusable, the
  // tenants or users differ, the scope is incomplete, or the database and key folders are the same
  // or nested in each other.
  if(!actor.IsUsable||session is null||!session.IsUsable||scope.Tenant!=session.Tenant||actor.Tenant!=session.Tenant||actor.User!=session.User||!scope.IsComplete||PathEquals(dbRoot,keys)||IsChild(dbRoot,keys)||IsChild(keys,dbRoot))return ValueTask.FromResult<IProjectAuthorityStoreGrant?>(null);
  try
  {
   SecureDirectory(dbRoot);SecureDirectory(keys);
   var file=$"{session.Tenant.Value:N}-{scope.Resource.Value:N}-v2";var db=Path.Combine(dbRoot,file+".db");var keyPath=Path.Combine(keys,file+".key.dpapi");
   // Hashing the tenant and resource into the DPAPI entropy means a key file unprotects only for
   // the scope it was made for.
   var entropy=System.Text.Encoding.UTF8.GetBytes($"NWS|Project.Authority.Store|v2|{session.Tenant.Value:D}|{scope.Resource.Value:D}");var bound=SHA256.HashData(entropy);
   // A new key is written to a unique temp file and moved without overwrite. If another caller
   // created the key file first, the local key is zeroed and discarded and the stored one is used,
   // so concurrent callers end up with the same key.
   byte[] raw; if(File.Exists(keyPath))raw=protector.Unprotect(File.ReadAllBytes(keyPath),bound);else{raw=RandomNumberGenerator.GetBytes(32);var tmp=keyPath+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllBytes(tmp,protector.Protect(raw,bound));SecureFile(tmp);try{File.Move(tmp,keyPath,false);}catch(IOException)when(File.Exists(keyPath)){File.Delete(tmp);CryptographicOperations.ZeroMemory(raw);raw=protector.Unprotect(File.ReadAllBytes(keyPath),bound);}}
   if(raw.Length!=32)throw new CryptographicException("Invalid protected key length.");
   // The 32 bytes become a 64-character hex password, and the raw bytes are zeroed once they are
   // copied.
   var password=Convert.ToHexString(raw);CryptographicOperations.ZeroMemory(raw);
   var issued=now().ToUniversalTime();
   // The receipt is valid for five minutes from issue; its fingerprint is computed over the
   // receipt and then set on it.
   var provenance=new ProjectAuthorityProtectionReceipt("nws/project-authority-protection/v1",session.Tenant,scope.Resource,"Project.Authority.Store","CHACHA20-POLY1305","sqlite3mc-2.4.0","dpapi-machine-acl-v1","pm-protected-store-v1",issued,issued.AddMinutes(5),true,true,true,true,true,true,true,false,"");
   provenance=provenance with{Fingerprint=ProjectCreationRuntimeComposition.Fingerprint(provenance)};
   return ValueTask.FromResult<IProjectAuthorityStoreGrant?>(new Grant(db,password,provenance));
  }
  catch(Exception ex){LastFailureCode=ex.GetType().Name+":"+ex.Message;return ValueTask.FromResult<IProjectAuthorityStoreGrant?>(null);}
 }
 /// <summary>
 /// Creates the folder if needed, then replaces its ACL with a protected one that grants only the
 /// current user full control, inherited by files and subfolders. On non-Windows it throws after
 /// the folder has been created.
 /// </summary>
 private static void SecureDirectory(string path)
 {
  Directory.CreateDirectory(path);
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();
  var sid=WindowsIdentity.GetCurrent().User??throw new InvalidOperationException("Current user SID unavailable.");
  var security=new DirectorySecurity();
  security.SetAccessRuleProtection(true,false);
  security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
  new DirectoryInfo(path).SetAccessControl(security);
 }
 private static void SecureFile(string path)
 {
  var sid=WindowsIdentity.GetCurrent().User??throw new InvalidOperationException("Current user SID unavailable.");
  var security=new FileSecurity();
  security.SetAccessRuleProtection(true,false);
  security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,AccessControlType.Allow));
  new FileInfo(path).SetAccessControl(security);
 }
 private static bool PathEquals(string a,string b)=>string.Equals(a.TrimEnd(Path.DirectorySeparatorChar),b.TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// The appended separator keeps sibling names apart: with parent C:\data, C:\data2 is not a child,
 /// but C:\data\keys is.
 /// </summary>
 private static bool IsChild(string parent,string candidate)=>candidate.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
 private sealed class Grant(string path,string password,ProjectAuthorityProtectionReceipt receipt):IProjectAuthorityStoreGrant
 {
  public ProjectAuthorityProtectionReceipt Receipt{get;}=receipt;
  public Func<SqliteConnection> CreateConnectionFactory()=>()=>Open(path,password);
  public ValueTask DisposeAsync()=>ValueTask.CompletedTask;
  private static SqliteConnection Open(string path,string password)
  {
   var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false}.ToString());
   try
   {
    c.Open();using(var k=c.CreateCommand()){k.CommandText="PRAGMA key='"+password+"'";k.ExecuteNonQuery();}
    using var command=c.CreateCommand();
    command.CommandText="PRAGMA temp_store=MEMORY; PRAGMA journal_mode=WAL; SELECT sqlite3mc_version();";
    command.ExecuteScalar();
    return c;
   }catch{c.Dispose();throw;}
  }
 }
}
