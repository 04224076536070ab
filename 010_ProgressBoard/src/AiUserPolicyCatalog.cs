/*
 * Keeps per-user AI usage policies as one JSON list in a file inside the given folder. Load reads
 * that list and Get picks one user's entry from it. Save checks the draft, rereads the file
 * strictly and compares version numbers so a stale edit is refused. It then stamps the schema, the
 * next version, the time and the actor before writing through NonDestructiveFile. Clone copies
 * keep the caller's draft apart from what is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace ProgressBoard;
public sealed class AiUserPolicyCatalog{
 public const string SchemaName="brilevio/pm-ai-user-policy/v1";public const string FileName="AIユーザー別利用設定_v1.json";
 private readonly string path;private readonly Func<DateTimeOffset> clock;
 /// <summary>
 /// The clock supplies UpdatedAt, and the local current time is used when none is given.
 /// </summary>
 public AiUserPolicyCatalog(string folder,Func<DateTimeOffset>? clock=null){path=Path.Combine(folder,FileName);this.clock=clock??(()=>DateTimeOffset.Now);}
 /// <summary>
 /// Any one bad entry (wrong schema, UserId&lt;=0, Version&lt;1) or unreadable JSON makes the whole
 /// list read as empty; with strict (as Save reads it) it throws instead, so a save never
 /// overwrites a file it could not read.
 /// </summary>
 public IReadOnlyList<AiUserPolicy> Load(bool strict=false){if(!File.Exists(path))return Array.Empty<AiUserPolicy>();try{var x=JsonSerializer.Deserialize<List<AiUserPolicy>>(File.ReadAllText(path))??new();return x.Any(z=>z.Schema!=SchemaName||z.UserId<=0||z.Version<1)?(strict?throw new InvalidDataException("AIユーザー別利用設定を検証できません。"):Array.Empty<AiUserPolicy>()):x;}catch when(!strict){return Array.Empty<AiUserPolicy>();}}
 /// <summary>
 /// A user with no entry, or a file that reads as empty, yields a new policy carrying only that
 /// UserId.
 /// </summary>
 public AiUserPolicy Get(int userId)=>Load().FirstOrDefault(x=>x.UserId==userId)??new(){UserId=userId};
 /// <summary>
 /// A user with no entry has currentVersion 0, so expectedVersion must be 0 and the entry is saved
 /// as Version 1; a stored Version 3 needs expectedVersion 3 and becomes 4. The last argument
 /// rejects a candidate file unless its entries pass the schema, UserId and Version rules.
 /// </summary>
 public AiUserPolicy Save(AiUserPolicy draft,int expectedVersion,string actor){if(draft.UserId<=0)throw new InvalidOperationException("対象社員を選択してください。");if(draft.DailyLimit<1||draft.DailyLimit>10000)throw new InvalidOperationException("1日の上限回数は1～10000で入力してください。");if(string.IsNullOrWhiteSpace(draft.AvailableHours))throw new InvalidOperationException("利用時間帯を入力してください。");var list=Load(true).Select(Clone).ToList();var current=list.FirstOrDefault(x=>x.UserId==draft.UserId);var currentVersion=current?.Version??0;if(currentVersion!=expectedVersion)throw new InvalidOperationException("別の管理者が更新しました。再読込して確認してください。");var next=Clone(draft);next.Schema=SchemaName;next.Version=currentVersion+1;next.UpdatedAt=clock();next.UpdatedBy=actor?.Trim()??"";if(current is null)list.Add(next);else list[list.IndexOf(current)]=next;NonDestructiveFile.WriteText(path,JsonSerializer.Serialize(list,new JsonSerializerOptions{WriteIndented=true}),"AIユーザー別利用設定更新前",candidate=>{var backupData=JsonSerializer.Deserialize<List<AiUserPolicy>>(File.ReadAllText(candidate));if(backupData is null||!backupData.All(x=>x.Schema==SchemaName&&x.UserId>0&&x.Version>0))throw new InvalidDataException("AIユーザー別利用設定を検証できません。");});return Clone(next);}
 /// <summary>
 /// The JSON round trip yields a new object, so later changes to the copy leave the source
 /// untouched.
 /// </summary>
 private static AiUserPolicy Clone(AiUserPolicy x)=>JsonSerializer.Deserialize<AiUserPolicy>(JsonSerializer.Serialize(x))!;
}
