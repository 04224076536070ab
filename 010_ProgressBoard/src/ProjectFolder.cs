/*
 * Works out where each project's document folder lives, creates it with its progress-step
 * subfolders, and tags it with a name marker file and a project-ID marker file. PathFor first
 * searches the root for a folder whose ID marker matches the project. Otherwise it picks a free or
 * reusable name under the configured main folder (year and customer subfolders) or under the data
 * folder. EnsureFor checks path lengths and existing markers before it writes anything.
 * EnsureWritable and MeetingFolder turn blocking notices into IOException. PrepareNewProject
 * records whether the folder existed beforehand, so RollbackPreparedNewProject removes only a
 * folder it created that still holds just markers and empty subfolders.
 */
using System;
using ProgressBoard.Application.Folder;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AltaRo;

namespace ProgressBoard
{
    public static class ProjectFolder
    {
        /// <summary>
        /// MaxPathLength is checked against the project root and every subfolder path before
        /// anything is created. MaxFolderNameLength is the cut-off that Limited applies to project
        /// and customer folder names.
        /// </summary>
        public const string AppName="プロジェクト管理"; public const string RootName="プロジェクト資料"; public const int MaxFolderNameLength=40; public const int MaxPathLength=240; const string PathTooLongNotice="置き場所が深すぎます。管理者フォルダを短い場所に変えてください";
        const string ProjectNameMarker=".project-name",ProjectIdMarker=".project-id";
        /// <summary>
        /// An empty Notice means success. Even when Notice is set, Path still carries the root that
        /// was computed, or the raw dataFolder if PathFor itself threw. The implicit conversion
        /// lets callers pass the result wherever a path string is expected.
        /// </summary>
        public sealed record EnsureResult(string Path,string Notice,bool UsedFallback=false){public static implicit operator string(EnsureResult result)=>result.Path;}
        public sealed record NewProjectFolderPreparation(EnsureResult Result,bool CreatedRoot,Guid ProjectId);
        public const string MarkerUnreadableText="このプロジェクトの資料フォルダの印が読めません。当社にご連絡ください（元の資料はそのままです・何も変えていません）。";
        public static EnsureResult EnsureFor(string dataFolder,ProjectData project)
        { var root=dataFolder;try{root=PathFor(dataFolder,project);var folders=ProgressSubFolders(dataFolder,project);
            // The root and each root+subfolder path are measured before any disk write. A root of
            // 236 characters plus "\01_設計" gives 243, which is over 240, so a notice comes back
            // and nothing is created.
            if(new[]{root}.Concat(folders.Select(name=>System.IO.Path.Combine(root,name))).Any(path=>path.Length>MaxPathLength))return new EnsureResult(root,PathTooLongNotice);
            // 共有先は「自分で作る」とは限らないので、新規と再取得をここで分ける。
            // ・印がバラバラな中身 → 触らない
            // ・印が別のプロジェクト → 断る（親のフォルダが運悪く同じ名前でも、ID印で見破れる）
            if(project.ProjectId!=Guid.Empty&&MarkerIsBroken(System.IO.Path.Combine(root,ProjectIdMarker)))
                return new EnsureResult(root,MarkerUnreadableText);
            // The ID checks run only for a non-empty ProjectId. The broken check comes first, so
            // an unreadable marker yields the notice even when it could not be compared.
            if(project.ProjectId!=Guid.Empty&&MarkerIsOther(System.IO.Path.Combine(root,ProjectIdMarker),project.ProjectId))
                return new EnsureResult(root,MarkerUnreadableText);
            Directory.CreateDirectory(root);
            // The name marker is written on every call but only touched when its text changed. The
            // ID marker is written as the hyphenated "D" form that the search and rollback code
            // compare against.
            WriteMarkerIfChanged(System.IO.Path.Combine(root,ProjectNameMarker),Safe(project.Name,"名前なし"));
            if(project.ProjectId!=Guid.Empty)WriteMarkerIfChanged(System.IO.Path.Combine(root,ProjectIdMarker),project.ProjectId.ToString("D"));
            foreach(var name in folders)Directory.CreateDirectory(Path.Combine(root,name));
            // 置き場所が未設定のときは、データフォルダの下に作る。
            // そのことは UsedFallback で呼び出し側に伝える。
            bool usedFallback=string.IsNullOrWhiteSpace(NwsFolders.Load(AppName).MainFolder);
            // UsedFallback reloads the folder settings and reports whether MainFolder was blank,
            // meaning the root was placed under dataFolder.
            return new EnsureResult(root,"",usedFallback);}
            catch(Exception ex){return new EnsureResult(root,"フォルダを作れませんでした。"+ex.Message);}}
        /// <summary>
        /// Returns true only when the marker exists, parses as a Guid, and differs from projectId.
        /// A missing, unparsable or unreadable marker gives false here and is left to
        /// MarkerIsBroken.
        /// </summary>
        public static bool MarkerIsOther(string markerPath,Guid projectId){
            try{return System.IO.File.Exists(markerPath)&&Guid.TryParse(System.IO.File.ReadAllText(markerPath).Trim(),out var recorded)&&recorded!=projectId;}
            catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){return false;}}
        // 保存はここを通す。印が読めないときは例外にして止める
        public static string EnsureWritable(string dataFolder,ProjectData project){var r=EnsureFor(dataFolder,project);if(r.Notice==MarkerUnreadableText)throw new IOException(MarkerUnreadableText);return r.Path;}
        /// <summary>
        /// Returns null when there is no data folder, no data.json, the load fails, or no projects
        /// are listed. Null means there is no list to check against, so an ID is never judged stale
        /// by that test.
        /// </summary>
        static HashSet<Guid>? KnownProjectIds(string dataFolder){
            if(string.IsNullOrWhiteSpace(dataFolder))return null;
            try{var path=System.IO.Path.Combine(dataFolder,"data.json");if(!System.IO.File.Exists(path))return null;
                var ids=new HashSet<Guid>();foreach(var project in new ProgressDataService().Load(path).Projects)ids.Add(project.ProjectId);
                return ids.Count==0?null:ids;}catch(Exception){return null;}}
        /// <summary>
        /// A missing marker is not broken. An existing one is broken when its trimmed text is not a
        /// Guid, or when reading it fails with an IO or permission error.
        /// </summary>
        public static bool MarkerIsBroken(string markerPath){
            try{return System.IO.File.Exists(markerPath)&&!Guid.TryParse(System.IO.File.ReadAllText(markerPath).Trim(),out _);}
            catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){return true;}}
        /// <summary>
        /// The comparison is exact, with no trimming, so identical content leaves the file's
        /// timestamp alone.
        /// </summary>
        static void WriteMarkerIfChanged(string path,string content){ if(System.IO.File.Exists(path)&&System.IO.File.ReadAllText(path)==content)return; System.IO.File.WriteAllText(path,content); }
        /// <summary>プロジェクトの資料フォルダーを置く所（資料フォルダーの下。決まっていなければデータフォルダーの下）。消す・戻すもここを見る。</summary>
        public static string RootFor(string dataFolder)
        { var mainFolder=NwsFolders.Load(AppName).MainFolder;
            // Uses the same root expression as PathFor, so deletion and restore look under the
            // same place that folders are created in.
            return string.IsNullOrWhiteSpace(mainFolder)?Path.Combine(dataFolder,RootName):Path.Combine(mainFolder,AppName); }
        public static string PathFor(string dataFolder,ProjectData project)
        { var mainFolder=NwsFolders.Load(AppName).MainFolder;
            // MainFolderがあるならそこに年・得意先別の資料を作る。ないときはdataFolder側に作る。
            var root=string.IsNullOrWhiteSpace(mainFolder)?Path.Combine(dataFolder,RootName):Path.Combine(mainFolder,AppName);
            // With a main folder set, a project created in 2024 for customer "A社" goes to
            // <main>\プロジェクト管理\2024\A社\<name>. Without one, project folders sit directly under
            // <dataFolder>\プロジェクト資料.
            var parent=string.IsNullOrWhiteSpace(mainFolder)?root:Path.Combine(root,ProjectYear(project).ToString(),CustomerSection(dataFolder,project));
            // The ID search runs first, so a project whose name, year or customer changed still
            // resolves to the folder that already carries its ID.
            return ExistingProjectPathForId(root,project.ProjectId)??UniqueProjectPath(parent,project,dataFolder); }
        public static NewProjectFolderPreparation PrepareNewProject(string dataFolder,ProjectData project)
        {
            // The result has an empty path and CreatedRoot false, so a later rollback of it does
            // nothing.
            if(project==null||project.ProjectId==Guid.Empty)return new NewProjectFolderPreparation(new EnsureResult("","ProjectIdを確認できないため資料フォルダーを準備できません。"),false,Guid.Empty);
            // フォルダが自分で起こしたかどうかは、作る前の状態だけで決まる。引いて決めようとすると「存在しなかったか」をもう一度確かめることになり、確かめる瞬間に作られると、その結果が作られたものとして扱われてしまう。
            var existedBefore=Directory.Exists(PathFor(dataFolder,project));
            var result=EnsureFor(dataFolder,project);
            // CreatedRoot is true only when the folder was absent beforehand, EnsureFor reported
            // no notice, and the folder now exists.
            return new NewProjectFolderPreparation(result,!existedBefore&&string.IsNullOrWhiteSpace(result.Notice)&&Directory.Exists(result.Path),project.ProjectId);
        }
        public static void RollbackPreparedNewProject(NewProjectFolderPreparation? preparation)
        {
            // Rollback only acts on a preparation that created its root and has a real project ID.
            if(preparation==null||!preparation.CreatedRoot||preparation.ProjectId==Guid.Empty)return;
            var projectRoot=preparation.Result.Path;
            if(string.IsNullOrWhiteSpace(projectRoot)||!Directory.Exists(projectRoot))return;
            try
            {
                var projectId=System.IO.Path.Combine(projectRoot,ProjectIdMarker);
                // The ID marker must still hold this project's ID (case-insensitive). If it was
                // removed or replaced, the folder is left in place.
                if(!System.IO.File.Exists(projectId)||!string.Equals(System.IO.File.ReadAllText(projectId).Trim(),preparation.ProjectId.ToString("D"),StringComparison.OrdinalIgnoreCase))return;
                // This snapshot holds only the immediate subdirectories present at this moment.
                // Nested content is judged through the non-empty check below.
                var expected=new HashSet<string>(Directory.EnumerateDirectories(projectRoot).Select(Path.GetFullPath));
                // 隙間のないように戻す — 列挙している途中で資料がまだ増えていないか、先にフォルダ一覧を作ってから確かめる。
                var foreignFiles=Directory.EnumerateFiles(projectRoot).Any(file=>!string.Equals(Path.GetFileName(file),ProjectNameMarker,StringComparison.Ordinal)&&!string.Equals(Path.GetFileName(file),ProjectIdMarker,StringComparison.Ordinal));
                // A snapshot subfolder with any file or directory in it also blocks deletion. Only
                // when both checks are false is the whole tree removed recursively.
                var nonEmpty=expected.Any(directory=>Directory.EnumerateFileSystemEntries(directory).Any());
                if(!foreignFiles&&!nonEmpty)Directory.Delete(projectRoot,true);
            }
            catch{}
        }
        /// <summary>
        /// Synchronous wrapper that blocks on the async check with no cancellation.
        /// </summary>
        public static bool TryValidateNewProjectPolicy(out string message){var result=TryValidateNewProjectPolicyAsync(CancellationToken.None).GetAwaiter().GetResult();return SetMessage(result,out message);}
        static bool SetMessage((bool Allowed,string Message)result,out string message){message=result.Message;return result.Allowed;}
        /// <summary>
        /// The checks run in order: main folder configured, main folder reachable, then
        /// re-authorization of the current actor. The first failure returns a refusal message. Any
        /// exception becomes the generic settings refusal.
        /// </summary>
        public static async ValueTask<(bool Allowed,string Message)> TryValidateNewProjectPolicyAsync(CancellationToken cancellationToken)
        {
            try
            {
                var mainFolder=NwsFolders.Load(AppName).MainFolder?.Trim();
                if(string.IsNullOrWhiteSpace(mainFolder))return (false,"保存先を確認できないため登録していません。管理者に資料フォルダーの設定を確認してもらってください。");
                if(!Directory.Exists(mainFolder))return (false,"保存先を確認できないため登録していません。設定された資料フォルダーに接続できません。");
                var resolution=await NewProjectActorContexts.Current.ReauthorizeAsync(cancellationToken);
                // The resolution's Code is appended to the message so the refusal carries it.
                if(!resolution.Allowed||resolution.Context==null||!resolution.Context.IsUsable)return (false,"共通ログインの新規登録用権限を確認できないため登録していません。"+resolution.Code);
                return (true,"");
            }
            catch
            {
                return (false,"保存先を確認できないため登録していません。資料フォルダーの設定を確認してください。");
            }
        }
        // 打ち合わせメモは、プロジェクトの資料フォルダの最初の進捗項目フォルダに入る
        public static string MeetingFolder(string dataFolder,ProjectData project)
        { var result=EnsureFor(dataFolder,project); if(!string.IsNullOrWhiteSpace(result.Notice))throw new IOException(result.Notice);
            // ProgressSubFolders always ends with "99_その他", so index 0 exists. It is the first
            // required-step folder if there is one, otherwise the first numbered folder, otherwise
            // 99_その他.
            return Path.Combine(result.Path,FoldersFor(dataFolder,project)[0]); }
        public static IReadOnlyList<string> FoldersFor(string dataFolder,ProjectData project)
            => ProgressSubFolders(dataFolder,project);
        static int ProjectYear(ProjectData project)
            => DateTime.TryParse(project.CreatedAt,out var created)?created.Year:DateTime.Now.Year;
        static string CustomerSection(string dataFolder,ProjectData project)
        { var customer=""; if(!string.IsNullOrWhiteSpace(project.PartnerCode)) customer=PartnerMaster.Load(PartnerMaster.台帳の場所(dataFolder)).Find(project.PartnerCode)?.Name??""; if(string.IsNullOrWhiteSpace(customer)) customer=project.Customer; return Limited(Safe(customer,"その他")); }
        static IReadOnlyList<string> ProgressSubFolders(string dataFolder,ProjectData project)
        {
            // The step IDs come from the project's selection, defaulting to all active step IDs,
            // and are passed through WithRequired. Matching on ID ignores case.
            var settings=ProgressStepSettings.Load(dataFolder);var required=settings.WithRequired(project.StepIdsOrDefault(settings.ActiveSteps.Select(step=>step.Id).ToList()));
            var selected=required.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Configured steps are sorted by Order, then Name. IDs absent from the settings are
            // handled separately below.
            var configured=settings.Steps.Where(step=>selected.Contains(step.Id)).OrderBy(step=>step.Order).ThenBy(step=>step.Name).ToList();
            var known=configured.Select(step=>step.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // 必須の項目は別に分ける。設定画面に存在しない記録済みの項目は名前で後ろに含める
            var missingRequired=configured.Where(step=>step.IsRequired).ToList();
            // Optional configured steps come first, then unknown IDs in their recorded order,
            // named through NameOf. Numbering follows this combined list.
            var names=configured.Where(step=>!step.IsRequired).Select(step=>step.Name).Concat(required.Where(id=>!known.Contains(id)).Select(settings.NameOf)).ToList();
            // required step folders begin with zero; the remaining folders are numbered in sequence.
            var folders=missingRequired.Select(step=>"00_"+Safe(step.Name,"名前なし")).Concat(names.Select((name,index)=>$"{index+1:D2}_{Safe(name,"名前なし")}")).ToList();
            folders.Add("99_その他"); return folders; }
        static string? ExistingProjectPathForId(string projectRoot,Guid projectId)
        {
            if(projectId==Guid.Empty||!Directory.Exists(projectRoot))return null;
            // The search is recursive through the whole root and returns the first matching
            // marker's folder in enumeration order. Unreadable markers and enumeration errors are
            // skipped, leaving null.
            try{foreach(var markerFile in Directory.EnumerateFiles(projectRoot,ProjectIdMarker,SearchOption.AllDirectories)){try{if(string.Equals(System.IO.File.ReadAllText(markerFile).Trim(),projectId.ToString("D"),StringComparison.OrdinalIgnoreCase))return Path.GetDirectoryName(markerFile);}catch{}}}catch{}
            return null;
        }
        static string UniqueProjectPath(string parent,ProjectData project,string? dataFolder=null)
        {
            // Candidates are tried as "name", "name_2", "name_3", and so on. Each is truncated to
            // leave room for its suffix, so a 45-character name becomes 40 characters, then 38 +
            // "_2". The loop ends at the first folder that does not exist or that may be reused.
            var name=Safe(project.Name,"名前なし");var safeName=Limited(name);for(var candidate=1;;candidate++)
            {var suffix=candidate==1?"":$"_{candidate}";var folderName=Limited(safeName,suffix.Length)+suffix;var path=Path.Combine(parent,folderName);if(!Directory.Exists(path))return path;
                var marker=Path.Combine(path,ProjectNameMarker);var idMarker=Path.Combine(path,ProjectIdMarker);
                // 同名の別プロジェクトは年と得意先が同じでも決して同じフォルダを返さない。
                // 同じIDが入っているときだけこのフォルダを返す
                if(System.IO.File.Exists(idMarker)){
                    // A project without an ID never reuses a folder that carries an ID marker.
                    if(project.ProjectId==Guid.Empty)continue;
                    string? recorded=null;try{recorded=System.IO.File.ReadAllText(idMarker).Trim();}catch{}
                    if(recorded!=null&&string.Equals(recorded,project.ProjectId.ToString("D"),StringComparison.OrdinalIgnoreCase))return path;
                    // 印が読めない・IDとして読めない・今のデータに載っていないIDのときだけ、名前印が同じなら使う
                    var markerIsStale=recorded==null||(!Guid.TryParse(recorded,out var foundId)||(KnownProjectIds(dataFolder!) is {} known&&!known.Contains(foundId)));
                    if(markerIsStale){ try{if(System.IO.File.Exists(marker)&&string.Equals(System.IO.File.ReadAllText(marker),name,StringComparison.Ordinal))return path;}catch{} }
                    continue; // IDが違う — 資料がそちらに入ってしまわないように、必ず別のフォルダへ
                    }
                // With no ID marker, an exact match on the untrimmed name text reuses the folder.
                // A read failure here is not caught and propagates to the caller.
                if(System.IO.File.Exists(marker)&&string.Equals(System.IO.File.ReadAllText(marker),name,StringComparison.Ordinal))return path;
                // 名前が上限以内で、フォルダ名が名前そのものと一致するときは印がなくても認める。
                if(name.Length<=MaxFolderNameLength&&string.Equals(folderName,name,StringComparison.Ordinal))return path;
            }
        }
        /// <summary>
        /// Keeps the first MaxFolderNameLength − suffixLength characters. With suffixLength 2, a
        /// 45-character value becomes 38 characters.
        /// </summary>
        static string Limited(string value,int suffixLength=0)=>value.Length>MaxFolderNameLength-suffixLength?value[..(MaxFolderNameLength-suffixLength)]:value;
        // 仕様打ち合わせ帳：メモの足りないところを自動でならべて、プロジェクトの打ち合わせフォルダへ下書きを作る
        public static string CreateMeetingSheet(string dataFolder,ProjectData project,string? currentNote)
        {
            // MeetingFolder throws IOException on any EnsureFor notice, so no sheet is written
            // without a ready folder. The file name is stamped with the current minute.
            var folder=MeetingFolder(dataFolder,project);var defaultName=DateTime.Now.ToString("yyyy-MM-dd_HHmm")+"_仕様打ち合わせ.md";
            var missing=NoteTemplates.MissingHeadings("spec",currentNote);  // 7項目が揃っているプロジェクトも多いので、0件でもここへ来る

            var body = new System.Text.StringBuilder();
            body.AppendLine($"# 仕様打ち合わせ　{project.Name}");
            body.AppendLine();
            // A blank EndDate is printed as "未定".
            body.AppendLine($"作成：{DateTime.Now:yyyy-MM-dd HH:mm}　／　区分 {Rank.ProjectCode(project.Importance,project.EndDate,project.Priority,DateTime.Now)}"
                          + $"　／　終了予定日 {(string.IsNullOrWhiteSpace(project.EndDate)?"未定":project.EndDate)}");
            body.AppendLine();
            body.AppendLine("---");
            body.AppendLine();

            body.AppendLine("## 担当者へ");
            body.AppendLine();
            body.AppendLine("この書類をそのまま担当者へ渡してください。");
            body.AppendLine();
            body.AppendLine("**担当者がやること**");
            body.AppendLine();
            body.AppendLine("1. 下の「まだ決まっていないこと」を、**責任者に1つずつ確認する**");
            body.AppendLine("2. **確認できないところは、担当者が案を作って提案し、承認をもらう**");
            body.AppendLine("3. 決まった内容を **7つの見出し**にまとめ、この同じフォルダへ書き出す");
            body.AppendLine("4. できた書類は該当する進捗項目フォルダへ入れる");
            body.AppendLine("5. まとめ終わったら、プロジェクト管理アプリの「仕様設計」へ貼る");
            body.AppendLine();
            body.AppendLine("**守ること**");
            body.AppendLine();
            body.AppendLine("- ★**一つずつ聞く。**未回答があるうちは次の質問をしない");
            body.AppendLine("- ★**推測で埋めない。**分からないことは分からないと書く");
            body.AppendLine("- ★**「確認済み」と「提案（未承認）」を分けて書く**");
            body.AppendLine();

            body.AppendLine("---");
            body.AppendLine();

            body.AppendLine("## まだ決まっていないこと");
            body.AppendLine();

            // With no missing headings the sheet asks for a freshness review. Otherwise each
            // missing heading gets its own section, in the order MissingHeadings returned.
            if (missing.Count==0) {
                body.AppendLine("7つとも書けています。**内容が古くなっていないか**を一緒に見直してください。");
            }
            else {
                body.AppendLine($"**{missing.Count} 件** あります。この順番で確認してください。");
                body.AppendLine();
                foreach (var m in missing) {
                    body.AppendLine($"### {m}");
                    body.AppendLine();
                    body.AppendLine("- 決まったこと：");
                    body.AppendLine("- 担当者の提案（未承認）：");
                    body.AppendLine("- 承認：（誰が・いつ）");
                    body.AppendLine();
                }
            }

            body.AppendLine("---");
            body.AppendLine();

            body.AppendLine("## いま書かれている内容");
            body.AppendLine();
            // The current note is copied verbatim, without escaping, into the Markdown.
            body.AppendLine(string.IsNullOrWhiteSpace(currentNote) ? "（まだ何も書かれていません）" : currentNote);
            body.AppendLine();

            body.AppendLine("---");
            body.AppendLine();
            body.AppendLine("## 保管場所");
            body.AppendLine();
            body.AppendLine($"管理者が設定したプロジェクト保管場所へ保存しています。");
            body.AppendLine();
            body.AppendLine("© 株式会社サンプル　AI プロジェクト管理");
            return NonDestructiveFile.CreateUniqueText(folder,defaultName,body.ToString()); }
        /// <summary>
        /// Trims the name, replaces each character that is invalid in file names with '_', and
        /// returns emptyValue when nothing is left. For example, " a/b " becomes "a_b", and null
        /// becomes emptyValue.
        /// </summary>
        static string Safe(string? name,string emptyValue){ var bad=Path.GetInvalidFileNameChars(); var value=(name??"").Trim(); foreach(var ch in bad) value=value.Replace(ch,'_'); return value.Length==0?emptyValue:value; }
    }
}
