/*
 * Holds the data used when reading legacy migration source files. Options fix absolute root and
 * file paths plus a size limit, and a handle stamp records an opened file's identity. A snapshot
 * carries copied file bytes with their hashes and read time, while a result holds either a
 * snapshot or, via Reject, only a status and code.
 */
namespace ProgressBoard.Application.Migration;
/// <summary>
/// Arrays are cloned on construction and on every read, so neither the caller's arrays nor any
/// returned array can alter the stored bytes.
/// </summary>
public sealed class LegacyMigrationSourceAuthoritySnapshot(byte[] b,byte[] s,string bh,string sh,DateTimeOffset at){private readonly byte[] board=(byte[])b.Clone();private readonly byte[] settings=(byte[])s.Clone();public byte[] BoardDataJson=>(byte[])board.Clone();public byte[] ProgressStepSettingsJson=>(byte[])settings.Clone();public string BoardDataHash{get;}=bh;public string ProgressStepSettingsHash{get;}=sh;public DateTimeOffset ReadAtUtc{get;}=at;}
public sealed record LegacyMigrationSourceAuthorityResult(LegacyMigrationSourceAuthorityStatus Status,LegacyMigrationSourceAuthoritySnapshot? Snapshot,string SafeCode){public static LegacyMigrationSourceAuthorityResult Reject(LegacyMigrationSourceAuthorityStatus s,string c)=>new(s,null,c);}
public sealed record LegacyMigrationSourceHandleStamp(string FinalCanonicalPath,uint VolumeSerialNumber,ulong FileId,long Length,DateTimeOffset LastWriteUtc,FileAttributes Attributes){public bool IsReparsePoint=>(Attributes&FileAttributes.ReparsePoint)!=0;}
/// <summary>
/// Paths become absolute through Path.GetFullPath at construction; the default limit is 16 × 1024 ×
/// 1024 bytes.
/// </summary>
public sealed class LegacyMigrationSourceAuthorityOptions(string root,string board,string settings,long max=16777216)
{public string RootPath{get;}=Path.GetFullPath(root);public string BoardDataPath{get;}=Path.GetFullPath(board);public string ProgressStepSettingsPath{get;}=Path.GetFullPath(settings);public long MaximumFileBytes{get;}=max;}
