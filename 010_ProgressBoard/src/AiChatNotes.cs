/*
 * Keeps the AI chat's Markdown notes. It builds the context text placed before each question from
 * product notes, company notes and per-screen skills and reflections, and records each exchange in
 * monthly log files. It also takes reflections and skills from the user's text and the AI's
 * answer, and serves the admin confirm and reject flow. Entry files are parsed by ReadFile into a
 * front-matter head plus Entry blocks, changed in memory and rewritten whole by WriteFile. Size
 * and count limits push the oldest entries into 過去分 archive files, which BuildContext never reads.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace ProgressBoard;

public static class AiChatNotes
{
    /// <summary>
    /// One parsed skill or reflection block. Id and Count come from the heading and At from the 日時
    /// line, or MinValue when that line is missing or unparsable. NextTime is the text compared
    /// after Normalize. Lines holds the raw lines including the heading, and code that gets an
    /// Entry appends to and removes from this list in place.
    /// </summary>
    private sealed record Entry(string Id, int Count, DateTime At, string NextTime, List<string> Lines)
    {
        /// <summary>
        /// Character size as written, with one newline per line; lines "ab" and "c" give 3 + 2 = 5.
        /// </summary>
        public int Length => Lines.Sum(x => x.Length + 1);
    }
    /// <summary>
    /// AsyncLocal gives each async flow its own value. The getter's ! only silences the nullable
    /// warning, and Value stays null until set in that flow.
    /// </summary>
    private static readonly AsyncLocal<string?> currentScreen = new();

    public static string CurrentScreen { get => currentScreen.Value!; set => currentScreen.Value = value; }
    /// <summary>
    /// Replaceable delegate, so callers can point it elsewhere. Screen notes, common notes and
    /// entry templates are read from under this folder.
    /// </summary>
    public static Func<string> ProductFolder { get; set; } = () =>
        Path.Combine(AppContext.BaseDirectory, "AIチャット");
    /// <summary>
    /// Skills, reflections, archives and logs live under this folder, beside the data path's
    /// directory, or "." when that path has no directory part.
    /// </summary>
    public static Func<string> CompanyFolder { get; set; } = () =>
        Path.Combine(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".", "AIチャット");
    /// <summary>
    /// Matches reflection headings written by ReflectionEntry: an R- id of 8 and 6 digits, an
    /// optional -n suffix from NewId, then the count after 回数. Group 1 is the id and group 2 the
    /// count.
    /// </summary>
    private static readonly Regex ReflectionHead = new(
        @"^## (R-\d{8}-\d{6}(?:-\d+)?)｜回数 (\d+)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Skill headings carry no count group, so ToEntry gives every skill a Count of 1.
    /// </summary>
    private static readonly Regex SkillHead = new(
        @"^## (S-\d{8}-\d{6}(?:-\d+)?)｜", RegexOptions.Compiled);
    /// <summary>
    /// Maximum reflection entries kept in one file before the oldest go to the archive.
    /// </summary>
    public const int ReflectionLimit = 50;
    /// <summary>
    /// Character cap on the whole text BuildContext returns.
    /// </summary>
    public const int ContextLimit = 20000;
    /// <summary>
    /// Character caps on the skill and reflection entries BuildContext sends, measured with
    /// Entry.Length.
    /// </summary>
    public const int SkillSendLimit = 6000;
    public const int ReflectionSendLimit = 6000;
    /// <summary>
    /// Character cap on a skill file's entries, kept by AddSkill.
    /// </summary>
    public const int SkillFileLimit = 8000;
    /// <summary>
    /// Added to every new entry. ListUnconfirmed selects entries on this line, and Confirm replaces
    /// it with a signature.
    /// </summary>
    private const string Unconfirmed = "- 確認：未";
    public static Func<string> CurrentUser { get; set; } = () => MainWindow.CurrentPerson ?? "";
    /// <summary>
    /// Uses the central session's user id as 32 hex digits when it is set and not empty. Otherwise
    /// it uses "u-" plus the sanitized, shortened person name, so an empty name gives "u-未設定".
    /// </summary>
    public static Func<string> CurrentUserKey { get; set; } = () => App.BrokerLogin?.CentralSession?.UserId is { } uid && uid != Guid.Empty
        ? uid.ToString("N") : "u-" + Safe(Short(CurrentUser() ?? "", 30));

    /// <summary>質問に、その画面の土台とこれまでのやりとりを添えます。</summary>
    public static string WithContext(string screenId, string question, string history = "")
        => WithContext(screenId, question, history, out _);
    /// <summary>
    /// The order is context, then the history block only when history is not blank, then the
    /// question. reference is passed on unchanged from BuildContext.
    /// </summary>
    public static string WithContext(string screenId, string question, string history, out string reference)
        => BuildContext(screenId, out reference)
            + (string.IsNullOrWhiteSpace(history) ? "" : "\n【これまでのやりとり（この画面・このプロジェクト・この利用者の直前）】\n" + history.Trim() + "\n")
            + "\n【利用者の質問】\n" + question;

    /// <summary>フォルダの場所を求めます。求められないときは一時フォルダの下へ向けます。</summary>
    private static string SafeFolder(Func<string> folder)
    {
        // Only the listed exception types switch to a fixed temp subfolder, and any other
        // exception from the delegate propagates.
        try { return folder(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        { return Path.Combine(Path.GetTempPath(), "ProgressBoard_AIチャット_読めない場所"); }
    }

    private static string? ScreenNoteFile(string screenId)
    {
        string folder = Path.Combine(SafeFolder(ProductFolder), "画面");
        // Picks the first "screenId_*.md" in ordinal order, so with several matches the lowest
        // name wins. Returns null for an empty id or a missing folder.
        return screenId.Length > 0 && Directory.Exists(folder)
            ? Directory.GetFiles(folder, screenId + "_*.md").OrderBy(x => x, StringComparer.Ordinal).FirstOrDefault()
            : null;
    }
    /// <summary>いま開いている画面を示すノートの題。履歴を絞る鍵は画面IDだが、人に見える一行は題。</summary>
    public static string ScreenName(string screenId)
    {
        // Null becomes empty, and the title comes from the note's 画面名 front-matter key.
        string? its = ScreenNoteFile((screenId ?? "").Trim());
        string name = its is null ? "" : FrontValue(File.ReadAllText(its), "画面名");
        // Falls back to "画面", which also becomes part of skill and reflection file names.
        return name.Length > 0 ? name : "画面";
    }
    private static string Short(string text, int max = 30)
    {
        text = (text ?? "").Trim();
        // Empty or blank text becomes "未設定". Longer text is cut to max characters, so 35
        // characters with the default keeps the first 30.
        return text.Length == 0 ? "未設定" : text.Length <= max ? text : text[..max];
    }
    private static string Safe(string text)
    {
        // Replaces each character the platform forbids in a file name, directory separators
        // included, with an underscore.
        foreach (char c in Path.GetInvalidFileNameChars()) text = text.Replace(c, '_');
        return text;
    }
    public static string? SkillFile(string screenId, string name, bool create)
        => NoteFile("スキル", screenId, name, "スキル", create);
    public static string? ReflectionFile(string screenId, string name, bool create)
        => NoteFile("反省点", screenId, name, "反省点", create);
    private static string? NoteFile(string folderName, string screenId, string name, string kind, bool create)
    {
        string folder = Path.Combine(SafeFolder(CompanyFolder), folderName);
        // The name pattern screenId_name_kind.md must match the links AppendLog writes and the
        // archive name AddReflection reads.
        string file = Path.Combine(folder, $"{Safe(screenId)}_{Safe(name)}_{kind}.md");
        if (File.Exists(file)) return file;
        // With create false a missing file yields null, so readers never create files.
        if (!create) return null;
        Directory.CreateDirectory(folder);
        string hina = Path.Combine(SafeFolder(ProductFolder), "_ひな形", kind + "のひな形.md");
        // The template's placeholders SCR-000 and 画面の名前 are replaced with the real id and name.
        // Without a template, a minimal front matter with 件数 0 is written, which WriteFile later
        // updates.
        string text = File.Exists(hina)
            ? File.ReadAllText(hina).Replace("SCR-000", screenId, StringComparison.Ordinal)
                .Replace("画面の名前", name, StringComparison.Ordinal)
            : $"---\n画面ID: {screenId}\n画面名: {name}\n種類: {kind}\n件数: 0\n---\n\n# {name}｜{kind}\n";
        // NewLines stores CRLF, and the encoding is UTF-8 without a byte-order mark, the same as
        // every other write here.
        File.WriteAllText(file, NewLines(text), new System.Text.UTF8Encoding(false));
        return file;
    }

    /// <summary>過去分のファイルへ、移した理由を添えて書き足します。AI へは送りません。</summary>
    private static void MoveToPast(string kind, string screenId, string name, Entry entry, string why)
    {
        string folder = Path.Combine(SafeFolder(CompanyFolder), kind, "過去分");
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, $"{Safe(screenId)}_{Safe(name)}_{kind}_過去分.md");
        // The header is written only on first use, and later moves only append.
        if (!File.Exists(file))
            File.WriteAllText(file, NewLines(
                $"---\n画面ID: {screenId}\n画面名: {name}\n種類: {kind}の過去分\ntags: [{kind}]\n---\n\n# {name}｜{kind}の過去分\n\n" +
                $"戻る：[[00_地図]]・[[{Safe(screenId)}_{Safe(name)}_{kind}]]\n\n上限を越えて押し出された物・スキルへ上げた物・管理者が取り消した物です。AIへは送りません。消しません。\n"),
                new System.Text.UTF8Encoding(false));
        // Appends the entry's lines and then the reason line, so each archived block ends with its
        // 移した理由.
        File.AppendAllText(file, NewLines("\n" + string.Join("\n", entry.Lines) + "\n- 移した理由：" + why + "\n"),
            new System.Text.UTF8Encoding(false));
    }

    /// <summary>いまのやりとりの残し先と印。</summary>
    public sealed record LogRef(string File, string Id, string Link)
    {
        /// <summary>スキル・反省点の出どころ欄に書く、中から戻れる一行。</summary>
        public string Origin => "[[" + Link + "]] " + Id;
    }

    /// <summary>記録の一覧に出す、やりとり一件。</summary>
    public sealed record LogEntry(string File, string Id, string When, string Question);

    /// <summary>記録から、そのやりとり一つだけを取り除きます。外した部分を返します。</summary>
    public static (string? Text, string Error) TryRemoveEntry(string file, string id)
    {
        string text;
        try { text = File.ReadAllText(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return (null, "記録のファイルを読めませんでした。外していません。"); }
        // The mark includes the full-width bar, so removing id T-x does not match the heading of
        // T-x-2. A heading on the very first line has no preceding newline and is not found.
        string mark = "\n## " + id + "｜";
        int at = text.IndexOf(mark, StringComparison.Ordinal);
        if (at < 0) return (null, "その記録が見つかりません。読み直してください。");
        // The block ends at the next "## " heading or at the end of the text. rest is everything
        // else, joined back together.
        int next = text.IndexOf("\n## ", at + 1, StringComparison.Ordinal);
        string block = next < 0 ? text[at..] : text[at..next];
        string rest = next < 0 ? text[..at] : text[..at] + text[next..];
        try
        {
            // Writes to a .tmp file first and then moves it over the original, so the log is not
            // left half-written if writing fails.
            string now = file + ".tmp";
            File.WriteAllText(now, rest, new System.Text.UTF8Encoding(false));
            File.Move(now, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return (null, "記録のファイルに書けませんでした。外していません。"); }
        // Returns the removed block without its leading newline and an empty error string.
        // TryAppendBack takes that block to undo the removal.
        return (block.TrimStart('\n'), "");
    }

    /// <summary>外した記録を、ファイルの最後に戻します。</summary>
    public static bool TryAppendBack(string file, string block)
    {
        // Puts the block at the end of the file, not at its old position.
        try { System.IO.File.AppendAllText(file, "\n" + block, new System.Text.UTF8Encoding(false)); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Older naming based on project name and person name. RecentExchanges still matches it to read
    /// older logs.
    /// </summary>
    public static string LogFileName(string screenId, string projectName, string user, DateTime at)
        => $"{at:yyyy-MM-dd}_{Safe(screenId)}_{Safe(Short(projectName))}_{Safe(Short(user))}.md";
    /// <summary>
    /// Projects with an empty Guid share the key "none".
    /// </summary>
    private static string ProjectKey(Guid projectId) => projectId == Guid.Empty ? "none" : projectId.ToString("N");
    public static string LogFileNameById(string screenId, Guid projectId, string userKey, DateTime at)
        => $"{at:yyyy-MM-dd}_{Safe(screenId)}_{ProjectKey(projectId)}_{Safe(userKey)}.md";
    public static LogRef PrepareLog(string screenId, string projectName, string user, DateTime at, Guid projectId = default)
    {
        // Layout is CompanyFolder/やりとり/yyyy-MM/date_screen_project_userkey.md, one file per day,
        // screen, project and user key.
        string file = Path.Combine(Path.Combine(SafeFolder(CompanyFolder), "やりとり", at.ToString("yyyy-MM")),
            LogFileNameById(screenId, projectId, CurrentUserKey(), at));
        // The id is the exchange time to the second. When a heading with it already exists in the
        // file, the first free suffix -2, -3 and so on is added, as NewId does.
        string id = "T-" + at.ToString("yyyyMMdd-HHmmss");
        if (File.Exists(file))
        {
            string existing = File.ReadAllText(file);
            if (existing.Contains("## " + id + "｜", StringComparison.Ordinal))
                for (int n = 2; ; n++)
                    if (!existing.Contains($"## {id}-{n}｜", StringComparison.Ordinal)) { id += "-" + n; break; }
        }
        // Link is the file name without extension, which Origin and FindLogFile rely on.
        return new LogRef(file, id, Path.GetFileNameWithoutExtension(file));
    }
    public static void AppendLog(LogRef log, string screenId, string projectName, Guid projectId, string user,
        DateTime at, string question, bool sent, string answer, IReadOnlyList<string> saved)
    {
        // Each line becomes a Markdown quote line, so ListEntries can take the question from the
        // first "> " line.
        string Quote(string text) => string.Join("\n", SplitLines((text ?? "").Trim()).Select(l => "> " + l));
        Directory.CreateDirectory(Path.GetDirectoryName(log.File)!);
        string screen = ScreenName(screenId);
        // The header is written only when the day's file is new. Its ProjectId and 利用者 lines are
        // what RecentExchanges checks in older-named files.
        if (!File.Exists(log.File))
            File.WriteAllText(log.File, NewLines(
                $"---\n種類: やりとり\n画面ID: {screenId}\n画面名: {screen}\nプロジェクト: {Short(projectName, 80)}\nProjectId: {projectId:D}\n利用者: {Short(user, 80)}\n日付: {at:yyyy-MM-dd}\n読める人: 管理者と本人\ntags: [やりとり]\n---\n\n" +
                $"# {at:yyyy-MM-dd} {screen}｜{Short(projectName, 80)}｜{Short(user, 80)}\n\n" +
                $"戻る：[[00_地図]]・[[{Safe(screenId)}_{Safe(screen)}]]\n\nAIチャットのやりとりの記録です。★読めるのは管理者と本人だけ。消しません。\n"),
                new System.Text.UTF8Encoding(false));
        var sb = new System.Text.StringBuilder();
        // The heading "## id｜user" is the mark that TryRemoveEntry, ListEntries and
        // RecentExchanges look for.
        sb.Append($"\n## {log.Id}｜{Short(user, 80)}\n- 日時：{at:yyyy-MM-dd HH:mm:ss}\n- 画面：{screenId} {screen}\n");
        sb.Append("### 質問\n").Append(Quote(question)).Append('\n');
        // A failed send gets a different heading, but the text is still quoted under it.
        sb.Append(sent ? "### AIの答え\n" : "### AIへ送れなかった\n").Append(Quote(answer)).Append('\n');
        if (saved.Count > 0)
        {
            sb.Append("### 残した物\n");
            // Repeated notices are written once each.
            foreach (string s in saved.Distinct())
                sb.Append($"- {s}（[[{Safe(screenId)}_{Safe(screen)}_スキル]]・[[{Safe(screenId)}_{Safe(screen)}_反省点]]）\n");
        }
        File.AppendAllText(log.File, NewLines(sb.ToString()), new System.Text.UTF8Encoding(false));
    }

    /// <summary>ほかの記録の末（[[…]] T-…）から、ひとつ前のやりとりの残し先を見つける。</summary>
    public static string? FindLogFile(string noteText)
    {
        // Captures a log file name, which starts with yyyy-MM-dd, from a link followed by a T- id
        // as Origin writes it. The first 7 characters give the month folder.
        var m = Regex.Match(noteText ?? "", @"\[\[(\d{4}-\d{2}-\d{2}_[^\]]+)\]\]\s*T-");
        if (!m.Success) return null;
        string file = Path.Combine(Path.Combine(SafeFolder(CompanyFolder), "やりとり", m.Groups[1].Value[..7]), m.Groups[1].Value + ".md");
        return File.Exists(file) ? file : null;
    }

    /// <summary>その画面・そのプロジェクト・その利用者の直前のやりとり。古い名前のファイルも、中身の印が合えば読む。</summary>
    public static string RecentExchanges(string screenId, string projectName, string user, Guid projectId = default)
    {
        string root = Path.Combine(SafeFolder(CompanyFolder), "やりとり");
        // Searches every month subfolder for the current key-based name.
        if (!Directory.Exists(root) || string.IsNullOrWhiteSpace(screenId)) return "";
        var files = Directory.GetFiles(root, $"*_{Safe(screenId)}_{ProjectKey(projectId)}_{Safe(CurrentUserKey())}.md",
            SearchOption.AllDirectories).ToList();
        string legacyFileEnd = $"*_{Safe(screenId)}_{Safe(Short(projectName))}_{Safe(Short(user))}.md";
        // Older name-based files count only when their first 12 lines hold the same ProjectId and
        // 利用者 lines that AppendLog writes.
        foreach (string file in Directory.GetFiles(root, legacyFileEnd, SearchOption.AllDirectories))
        {
            if (files.Contains(file, StringComparer.OrdinalIgnoreCase)) continue;
            string text = string.Join("\n", File.ReadLines(file).Take(12));
            if (text.Contains($"\nProjectId: {projectId:D}\n", StringComparison.Ordinal)
                && text.Contains("\n利用者: " + Short(user, 80) + "\n", StringComparison.Ordinal))
                files.Add(file);
        }
        var blocks = new List<(string At, string Text)>();
        // File names start with the date, so the ordinal descending order reads the 7 newest
        // files.
        foreach (string file in files.OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Take(7))
        {
            List<string>? block = null;
            string at = "";
            // The appended sentinel heading flushes the last block. Only blocks under "## T-"
            // headings are kept, and at is the id before the bar, which sorts by time.
            foreach (string line in SplitLines(File.ReadAllText(file)).Append("## 終わり"))
            {
                if (line.StartsWith("## ", StringComparison.Ordinal))
                {
                    if (block is not null) blocks.Add((at, string.Join("\n", block).Trim()));
                    block = line.StartsWith("## T-", StringComparison.Ordinal) ? [line] : null;
                    at = line.Length > 3 ? line[3..].Split('｜')[0] : "";
                }
                else block?.Add(line);
            }
        }
        // Keeps the 3 newest exchanges, then drops the oldest while the total exceeds 3000, always
        // keeping at least one. Three 1200-character blocks total 3603, so one is dropped, leaving
        // 2402.
        var picked = blocks.OrderBy(x => x.At, StringComparer.Ordinal).TakeLast(HistoryCount).ToList();
        while (picked.Count > 1 && picked.Sum(x => x.Text.Length + 1) > HistorySendLimit) picked.RemoveAt(0);
        string history = string.Join("\n", picked.Select(x => x.Text));
        // A single block longer than the limit keeps only its last 3000 characters.
        return history.Length <= HistorySendLimit ? history : history[^HistorySendLimit..];
    }
    /// <summary>
    /// Number of past exchanges passed on, and their character cap.
    /// </summary>
    public const int HistoryCount = 3;
    public const int HistorySendLimit = 3000;

    public static string BuildContext(string screenId) => BuildContext(screenId, out _);

    /// <summary>質問のまえに添える土台。その画面のノート・共通・会社・その画面の反省点・その画面のスキルを、届く件数の範囲でまとめる。返すのは添える文。</summary>
    public static string BuildContext(string screenId, out string reference)
    {
        // Section order is: current screen line, product common notes, company 00_共通 and 10_知識
        // notes, the screen note, skills, then reflections. Notes within a folder are in ordinal
        // file-name order.
        screenId = (screenId ?? "").Trim();
        string? productNote = ScreenNoteFile(screenId);
        string screenName = productNote is null ? "" : FrontValue(File.ReadAllText(productNote), "画面名");
        var fixedText = new System.Text.StringBuilder();
        fixedText.AppendLine(productNote is not null
            ? "【いまの画面】" + screenId + " " + screenName
            : "【いまの画面】" + screenId + "（この画面のノートはまだありません）");
        string common = Path.Combine(SafeFolder(ProductFolder), "共通");
        if (Directory.Exists(common))
            foreach (string path in Directory.GetFiles(common, "*.md").OrderBy(x => x, StringComparer.Ordinal))
                fixedText.AppendLine($"【共通ノート：{Path.GetFileNameWithoutExtension(path)}】")
                    .AppendLine(BodyForAi(File.ReadAllText(path)));
        string company = SafeFolder(CompanyFolder);
        foreach (string folder in new[] { "00_共通", "10_知識" })
        {
            string path = Path.Combine(company, folder);
            if (Directory.Exists(path))
                foreach (string file in Directory.GetFiles(path, "*.md").OrderBy(x => x, StringComparer.Ordinal))
                    fixedText.AppendLine($"【会社ノート：{folder}／{Path.GetFileNameWithoutExtension(file)}】")
                        .AppendLine(BodyForAi(File.ReadAllText(file)));
        }
        if (productNote is not null)
            fixedText.AppendLine("【画面ノート】").AppendLine(BodyForAi(File.ReadAllText(productNote)));
        string name = ScreenName(screenId);
        // create is false, so a screen without skills or reflections gets empty lists and no new
        // files.
        var skills = ReadEntries(SkillFile(screenId, name, false), SkillHead);
        var reflections = ReadEntries(ReflectionFile(screenId, name, false), ReflectionHead);
        while (skills.Sum(x => x.Length) > SkillSendLimit && skills.Count > 0) skills.RemoveAt(IndexOfOldest(skills));
        while (reflections.Sum(x => x.Length) > ReflectionSendLimit && reflections.Count > 0) reflections.RemoveAt(IndexOfOldest(reflections));
        // Rebuilds the whole text from the fixed notes and the current lists. The loop below calls
        // it again after each removal.
        string Compose()
        {
            var s = new System.Text.StringBuilder(fixedText.ToString());
            if (skills.Count > 0)
            {
                s.AppendLine("【スキル（必ず守る）】");
                foreach (Entry e in skills) s.AppendLine(string.Join("\n", e.Lines));
            }
            if (reflections.Count > 0)
            {
                s.AppendLine("【反省点（くり返さない）】");
                foreach (Entry e in reflections) s.AppendLine(string.Join("\n", e.Lines));
            }
            return s.ToString();
        }
        string full = Compose();
        // When the total is still over ContextLimit, oldest reflections go first and skills only
        // after all reflections are gone.
        while (full.Length > ContextLimit && (reflections.Count > 0 || skills.Count > 0))
        {
            if (reflections.Count > 0) reflections.RemoveAt(IndexOfOldest(reflections)); else skills.RemoveAt(IndexOfOldest(skills));
            full = Compose();
        }
        // If the fixed notes alone exceed the limit, the text is cut hard, so later sections such
        // as the screen note can be lost.
        full = full.Length > ContextLimit ? full[..ContextLimit] : full;
        // Checks the cut text, so a screen note cut off by the limit is reported as none.
        string memo = full.Contains("【画面ノート】", StringComparison.Ordinal) ? "画面メモ" : "画面メモなし";
        reference = $"参考にした物：{memo}／スキル {skills.Count} 件／反省点 {reflections.Count} 件";
        return full;
    }

    /// <summary>
    /// OrderBy is stable, so ties return the first such entry in the list. Entries without a
    /// readable date count as oldest because their At is MinValue.
    /// </summary>
    private static int IndexOfOldest(List<Entry> entries) => entries.IndexOf(entries.OrderBy(x => x.At).First());

    /// <summary>
    /// Strips the front matter, the first "# " title, "戻る：" link lines and lines starting with
    /// "&lt;!--". It also skips the "## スキルと反省点" section up to the next "## " heading.
    /// </summary>
    public static string BodyForAi(string markdown)
    {
        var lines = SplitLines(StripFrontMatter(markdown));
        var kept = new List<string>();
        bool inRecord = false;
        bool seenTitle = false;
        foreach (string raw in lines)
        {
            // Any "## " heading ends a skipped section. Other headings, unlike that one, are kept.
            if (raw.StartsWith("## ", StringComparison.Ordinal))
                inRecord = raw.StartsWith("## スキルと反省点", StringComparison.Ordinal);
            if (inRecord)
            {
                continue;
            }
            else if (!seenTitle && raw.StartsWith("# ", StringComparison.Ordinal))
            {
                seenTitle = true;
                continue;
            }
            else if (raw.StartsWith("戻る：", StringComparison.Ordinal) || raw.TrimStart().StartsWith("<!--", StringComparison.Ordinal))
            {
                continue;
            }
            kept.Add(raw);
        }
        return string.Join("\n", kept).Trim();
    }

    // ——— いま書いた物から、残す ———
    public enum ReflectionResult { Added, Counted, PromotedToSkill, Repeated, Duplicate }

    /// <summary>利用者の書いた物とAIの答えから、反省点・スキルを採る。戻す値は、見せる文を作るため。</summary>
    public static IReadOnlyList<string> SaveFromExchange(string screenId, string userText, string answer, DateTime? now = null, string origin = "")
    {
        var notices = new List<string>();
        if (string.IsNullOrWhiteSpace(screenId)) return notices;
        DateTime at = now ?? DateTime.Now;
        // Source text with the exchange's origin link appended. The origin is also passed as the
        // event id, so the same origin given twice for the same cause is reported as Duplicate.
        string who(string from) => origin.Length > 0 ? from + " " + origin : from;
        string text = (userText ?? "").Trim();

        // User text must start with a label and a full-width or ASCII colon.
        if (TryPrefix(text, "反省点", out string body))
        {
            var (happened, next) = SplitTwo(body);
            // Without a ／, the whole body is taken as the next-time rule and a default label fills
            // the 起きたこと field. For "反省点：A／B", A is what happened and B the rule.
            string h = next.Length == 0 ? "利用者の指摘（チャット）" : happened;
            string n = next.Length == 0 ? happened : next;
            if (n.Length > 0)
                notices.Add(ReflectionNotice(AddReflection(screenId, h, n, who("利用者（チャット）"), at, origin)));
        }
        else if (TryPrefix(text, "スキル", out body))
        {
            var (doThis, reason) = SplitTwo(body);
            if (doThis.Length > 0)
                notices.Add(AddSkill(screenId, doThis, reason, who("利用者（チャット）"), "利用者が残した", at)
                    ? "スキルに残しました" : "同じスキルがもうあります");
        }

        // Each answer line starting with 【反省点】 or 【スキル】 is read through labeled fields. Lines
        // without the rule or action field are ignored.
        foreach (string raw in SplitLines(answer ?? ""))
        {
            string line = raw.Trim();
            if (line.StartsWith("【反省点】", StringComparison.Ordinal))
            {
                string happened = Labeled(line, "起きたこと"), next = Labeled(line, "次からこうする");
                if (next.Length > 0)
                    notices.Add(ReflectionNotice(AddReflection(screenId, happened, next, who("AIの答え（チャット）"), at, origin)));
            }
            else if (line.StartsWith("【スキル】", StringComparison.Ordinal))
            {
                string doThis = Labeled(line, "こうする"), reason = Labeled(line, "わけ");
                if (doThis.Length > 0)
                    notices.Add(AddSkill(screenId, doThis, reason, who("AIの答え（チャット）"), "AIの答えから", at)
                        ? "スキルに残しました" : "同じスキルがもうあります");
            }
        }
        return notices;
    }

    /// <summary>
    /// Added and Counted both fall to the default notice.
    /// </summary>
    private static string ReflectionNotice(ReflectionResult r) => r switch
    {
        ReflectionResult.PromotedToSkill => "同じ反省が2回目なので、スキルへ上げました",
        ReflectionResult.Repeated => "くり返し：同じ反省が3回以上になりました。管理者の「AIの覚えたこと」で確認してください",
        ReflectionResult.Duplicate => "同じ事象は記録済みです（回数は増やしていません）",
        _ => "反省点に残しました",
    };

    private static bool TryPrefix(string text, string label, out string body)
    {
        // Both full-width and ASCII colons are accepted, and the body is trimmed.
        foreach (string sep in new[] { "：", ":" })
            if (text.StartsWith(label + sep, StringComparison.Ordinal))
            {
                body = text[(label.Length + sep.Length)..].Trim();
                return true;
            }
        body = "";
        return false;
    }

    /// <summary>「起きたこと／次からこうする」の二つへ。／の印が無いときは、全体を前の側とし、あとは空。</summary>
    private static (string Happened, string Next) SplitTwo(string text)
    {
        // Splits at the first full-width slash only; later slashes stay in the second part.
        int sep = text.IndexOf('／');
        return sep < 0 ? (text.Trim(), "") : (text[..sep].Trim(), text[(sep + 1)..].Trim());
    }

    /// <summary>「【スキル】こうする：…／わけ：…」のような行から、ある札を切り出します。</summary>
    private static string Labeled(string line, string label)
    {
        // Takes the text after "label：" up to the next ／. For "【スキル】こうする：A／わけ：B", こうする gives "A"
        // and わけ gives "B"; a missing label gives "".
        int at = line.IndexOf(label + "：", StringComparison.Ordinal);
        if (at < 0) return "";
        string rest = line[(at + label.Length + 1)..];
        int cut = rest.IndexOf('／');
        return (cut < 0 ? rest : rest[..cut]).Trim();
    }

    public static ReflectionResult AddReflection(string screenId, string happened, string nextTime, string source, DateTime? now = null, string eventId = "")
    {
        DateTime at = now ?? DateTime.Now;
        string screen = ScreenName(screenId);
        // create is true, so even a Duplicate result can leave a new file from the template.
        string file = ReflectionFile(screenId, screen, true)!;
        var (head, entries) = ReadFile(file, ReflectionHead);
        string key = Normalize(nextTime);
        // Active entries and archived ones match on the rule text with all whitespace removed.
        var hit = entries.FirstOrDefault(x => x.NextTime.Length > 0 && Normalize(x.NextTime) == key);
        // Related entries are drawn from the archive too, because a reflection promoted to a skill
        // leaves the active file.
        var related = ReadEntries(Path.Combine(SafeFolder(CompanyFolder), "反省点", "過去分",
            Safe(screenId) + "_" + Safe(screen) + "_反省点_過去分.md"), ReflectionHead)
            .Where(x => x.NextTime.Length > 0 && Normalize(x.NextTime) == key).ToList();
        if (hit is not null) related.Add(hit);
        // Collects the event hashes recorded on every related entry. A hash already present means
        // this event was counted before, and nothing is written.
        var events = related.SelectMany(x => ValueOf(x.Lines, "事象ID").Split('|', StringSplitOptions.RemoveEmptyEntries)).ToHashSet(StringComparer.Ordinal);
        string eventHash = string.IsNullOrWhiteSpace(eventId) ? "" : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(eventId)));
        if (eventHash.Length > 0 && !events.Add(eventHash)) return ReflectionResult.Duplicate;
        // The highest count among related entries decides the path. First time: Added with count
        // 1. Second time: the entry is archived with count 2 and a skill is made
        // (PromotedToSkill). Third time: an entry with count 3 and the くり返し mark is added for
        // admin review (Repeated).
        int count = related.Select(x => x.Count).DefaultIfEmpty(0).Max();
        if (count >= 2)
        {
            if (hit is not null) entries.Remove(hit);
            // Keeps the active entry's id when there is one, and otherwise makes a new id.
            var latest = WithRecurrence(ReflectionEntry(hit?.Id ?? NewId("R", at, entries), count + 1, at, happened, nextTime, source), key, events);
            latest.Lines.Add("- くり返し");
            entries.Add(latest);
            // The oldest entries beyond ReflectionLimit move to the archive before the write.
            while (entries.Count > ReflectionLimit)
            {
                var old = entries[IndexOfOldest(entries)];
                entries.Remove(old);
                MoveToPast("反省点", screenId, screen, old, $"{ReflectionLimit}件を越えたので過去分へ（{at:yyyy-MM-dd HH:mm}）");
            }
            WriteFile(file, head, entries);
            CarryRecurrenceToSkill(screenId, screen, key, latest.Count, events);
            return ReflectionResult.Repeated;
        }
        if (hit is null)
        {
            entries.Add(WithRecurrence(ReflectionEntry(NewId("R", at, entries), 1, at, happened, nextTime, source), key, events));
            while (entries.Count > ReflectionLimit)
            {
                var old = entries[IndexOfOldest(entries)];
                entries.Remove(old);
                MoveToPast("反省点", screenId, screen, old, $"{ReflectionLimit}件を越えたので過去分へ（{at:yyyy-MM-dd HH:mm}）");
            }
            WriteFile(file, head, entries);
            return ReflectionResult.Added;
        }
        // With a heading count of 0, times is 1 and the entry is only updated (Counted).
        int times = hit.Count + 1;
        entries.Remove(hit);
        var repeated = WithRecurrence(ReflectionEntry(hit.Id, times, at,
            ValueOf(hit.Lines, "起きたこと") is { Length: > 0 } before ? before : happened, nextTime, source), key, events);
        if (times >= 2)
        {
            // The skill must exist before CarryRecurrenceToSkill, which only updates a skill found
            // by the same normalized text. If AddSkill finds an equal skill, that existing one is
            // updated instead.
            AddSkill(screenId, nextTime, ValueOf(repeated.Lines, "起きたこと"),
                "[[" + Path.GetFileNameWithoutExtension(file) + "]] " + hit.Id, "反省点から（2回）", at);
            CarryRecurrenceToSkill(screenId, screen, key, times, events);
            // The count-2 entry goes to the archive, where the next identical reflection finds it
            // and takes the Repeated path.
            MoveToPast("反省点", screenId, screen, repeated, $"スキルへ上げた（{at:yyyy-MM-dd HH:mm}）");
            WriteFile(file, head, entries);
            return ReflectionResult.PromotedToSkill;
        }
        entries.Add(repeated);
        WriteFile(file, head, entries);
        return ReflectionResult.Counted;
    }

    private static Entry WithRecurrence(Entry entry, string key, IEnumerable<string> events)
    {
        // Appends to the entry's own Lines list. The event hashes are sorted and joined with "|",
        // which AddReflection splits again.
        entry.Lines.Add("- 原因キー：" + OneLine(key));
        entry.Lines.Add("- 事象ID：" + string.Join("|", events.OrderBy(x => x, StringComparer.Ordinal)));
        return entry;
    }

    private static void CarryRecurrenceToSkill(string screenId, string name, string key, int count, IEnumerable<string> events)
    {
        // Never creates a skill file; without one there is nothing to update.
        string? file = SkillFile(screenId, name, false);
        if (file is null || !File.Exists(file)) return;
        var (head, skills) = ReadFile(file, SkillHead);
        var skill = skills.FirstOrDefault(x => Normalize(x.NextTime) == key);
        if (skill is null) return;
        // Old recurrence lines are removed first, so repeated calls leave one copy of each.
        skill.Lines.RemoveAll(x => x.StartsWith("- 原因キー：", StringComparison.Ordinal)
            || x.StartsWith("- 事象ID：", StringComparison.Ordinal) || x.StartsWith("- 反省回数：", StringComparison.Ordinal));
        WithRecurrence(skill, key, events);
        skill.Lines.Add("- 反省回数：" + count);
        WriteFile(file, head, skills);
    }

    public static bool AddSkill(string screenId, string doThis, string reason, string origin, string label = "利用者が残した", DateTime? now = null)
    {
        DateTime at = now ?? DateTime.Now;
        string screen = ScreenName(screenId);
        string file = SkillFile(screenId, screen, true)!;
        var (head, entries) = ReadFile(file, SkillHead);
        string key = Normalize(doThis);
        // A skill whose text matches after whitespace removal is refused, and nothing is written.
        if (entries.Any(x => Normalize(x.NextTime) == key))
            return false;
        string id = NewId("S", at, entries);
        entries.Add(new Entry(id, 1, at, doThis, [
            "## " + id + "｜" + label,
            $"- 日時：{at:yyyy-MM-dd HH:mm:ss}",
            "- こうする：" + OneLine(doThis),
            "- わけ：" + OneLine(reason),
            "- 出どころ：" + OneLine(origin),
            Unconfirmed]));
        // Oldest skills go to the archive while the total exceeds SkillFileLimit. The last
        // remaining entry stays even if it alone is longer.
        while (entries.Count > 1 && entries.Sum(x => x.Length) > SkillFileLimit)
        {
            var old = entries[IndexOfOldest(entries)];
            entries.Remove(old);
            MoveToPast("スキル", screenId, screen, old, $"スキルが{SkillFileLimit}字を越えたので過去分へ（{at:yyyy-MM-dd HH:mm}）");
        }
        WriteFile(file, head, entries);
        return true;
    }

    /// <summary>
    /// Both read without creating files and return 0 when none exists.
    /// </summary>
    public static int ReflectionCount(string screenId) => ReadEntries(ReflectionFile(screenId, ScreenName(screenId), false), ReflectionHead).Count;
    public static int SkillCount(string screenId) => ReadEntries(SkillFile(screenId, ScreenName(screenId), false), SkillHead).Count;

    // ——— 管理者の確認（専用画面「AIの覚えたこと」）———
    public sealed record PendingNote(string File, string ScreenId, string Kind, string Id, string Text);

    public static IReadOnlyList<PendingNote> ListUnconfirmed()
    {
        var list = new List<PendingNote>();
        string root = SafeFolder(CompanyFolder);
        // Reads only the top level of each folder, so 過去分 archives are not listed.
        foreach (var (folder, kind, head) in new[] { ("スキル", "スキル", SkillHead), ("反省点", "反省点", ReflectionHead) })
        {
            string path = Path.Combine(root, folder);
            if (!Directory.Exists(path)) continue;
            foreach (string file in Directory.GetFiles(path, "*.md").OrderBy(x => x, StringComparer.Ordinal))
            {
                string screenId = FrontValue(File.ReadAllText(file), "画面ID");
                foreach (var entry in ReadFile(file, head).Entries
                    .Where(x => x.Lines.Any(l => l.Trim() == Unconfirmed || l.Trim() == "- くり返し")))
                    list.Add(new PendingNote(file, screenId, kind, entry.Id,
                        string.Join("\n", entry.Lines.Where(l => l.Trim() != Unconfirmed))));
            }
        }
        return list;
    }

    /// <summary>確認済にする。確認の署名（誰が・いつ）を書き、もう上げない。</summary>
    public static bool Confirm(PendingNote note, string admin, DateTime? now = null)
        => Rewrite(note, e => e with { Lines = e.Lines.Where(l => l.Trim() != "- くり返し").Select(l => l.Trim() == Unconfirmed
            ? $"- 確認：済（{OneLine(admin)} {(now ?? DateTime.Now):yyyy-MM-dd HH:mm}）" : l).ToList() }, false);

    /// <summary>取り消し。過去分へ移します（AI へは送らなくなる）</summary>
    public static bool Reject(PendingNote note, string admin, DateTime? now = null)
    {
        // The archive name uses the file's 画面名, or "画面" when it is empty, as ScreenName does.
        string name = FrontValue(File.ReadAllText(note.File), "画面名");
        // The archive copy is written inside the change callback before the entry is removed from
        // the file. The callback's return value is not used when remove is true.
        return Rewrite(note, e =>
        {
            var clean = e with { Lines = e.Lines.Where(l => l.Trim() != Unconfirmed).ToList() };
            MoveToPast(note.Kind, note.ScreenId, name.Length == 0 ? "画面" : name, clean,
                $"管理者が取り消した（{OneLine(admin)} {(now ?? DateTime.Now):yyyy-MM-dd HH:mm}）");
            return e;
        }, remove: true);
    }

    /// <summary>
    /// Re-reads the file and finds the entry by Id. A missing file or id returns false without
    /// calling change.
    /// </summary>
    private static bool Rewrite(PendingNote note, Func<Entry, Entry> change, bool remove)
    {
        if (!File.Exists(note.File)) return false;
        var (head, entries) = ReadFile(note.File, note.Kind == "スキル" ? SkillHead : ReflectionHead);
        int at = entries.FindIndex(x => x.Id == note.Id);
        if (at < 0) return false;
        var updated = change(entries[at]);
        if (remove) entries.RemoveAt(at); else entries[at] = updated;
        WriteFile(note.File, head, entries);
        return true;
    }

    /// <summary>その画面、その月のAI会話記録。新しい順。</summary>
    public static IReadOnlyList<LogEntry> ListEntries(string screenId, Guid projectId, DateTime month)
    {
        var list = new List<LogEntry>();
        string folder = Path.Combine(SafeFolder(CompanyFolder), "やりとり", month.ToString("yyyy-MM"));
        if (!Directory.Exists(folder)) return list;
        // Only the current user's files for this screen and project, within one month folder.
        string suffix = $"_{Safe(screenId)}_{ProjectKey(projectId)}_{Safe(CurrentUserKey())}.md";
        foreach (string file in Directory.EnumerateFiles(folder, "*.md")
            .Where(f => Path.GetFileName(f).EndsWith(suffix, StringComparison.Ordinal))
            .OrderByDescending(f => f))
        {
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith("## T-", StringComparison.Ordinal)) continue;
                // The id is the heading text up to the full-width bar.
                string id = lines[i][3..].Split('｜')[0].Trim();
                string when = "", question = "";
                // Scans the lines up to the next "## " heading. The first quoted line belongs to
                // the question, because AppendLog writes the question before the answer.
                for (int j = i + 1; j < lines.Length && !lines[j].StartsWith("## ", StringComparison.Ordinal); j++)
                {
                    // Skips the five-character "- 日時：" prefix.
                    if (lines[j].StartsWith("- 日時：", StringComparison.Ordinal)) when = lines[j][5..].Trim();
                    else if (question.Length == 0 && lines[j].StartsWith("> ", StringComparison.Ordinal)) question = lines[j][2..].Trim();
                }
                list.Add(new LogEntry(file, id, when, question));
            }
        }
        // The yyyy-MM-dd HH:mm:ss format sorts by time as a string.
        return list.OrderByDescending(e => e.When).ToList();
    }

    private static List<Entry> ReadEntries(string? file, Regex head)
        => file is not null && File.Exists(file) ? ReadFile(file, head).Entries : new List<Entry>();

    /// <summary>
    /// Lines outside entries form the head. An entry runs from a matching heading to the next "## "
    /// line. A non-matching heading after an entry stays in the head, so a rewrite puts it above
    /// every entry.
    /// </summary>
    private static (string Head, List<Entry> Entries) ReadFile(string file, Regex head)
    {
        var lines = SplitLines(File.ReadAllText(file));
        var outside = new List<string>();
        var entries = new List<Entry>();
        List<string>? current = null;
        void Close() { if (current is not null) entries.Add(ToEntry(current, head)); current = null; }
        foreach (string line in lines)
        {
            if (head.IsMatch(line)) { Close(); current = [line]; }
            else if (current is not null && line.StartsWith("## ", StringComparison.Ordinal)) { Close(); outside.Add(line); }
            else if (current is not null) current.Add(line);
            else outside.Add(line);
        }
        Close();
        return (string.Join("\n", outside).TrimEnd(), entries);
    }
    private static Entry ToEntry(List<string> lines, Regex head)
    {
        while (lines.Count > 1 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
        var m = head.Match(lines[0]);
        // Reflections take their count from group 2. Skills, which have one group, get 1.
        int count = m.Groups.Count > 2 && int.TryParse(m.Groups[2].Value, out int n) ? n : 1;
        DateTime at = DateTime.TryParse(ValueOf(lines, "日時"), out DateTime d) ? d : DateTime.MinValue;
        // Reflections compare on 次からこうする and skills on こうする.
        return new Entry(m.Groups[1].Value, count, at, ValueOf(lines, "次からこうする") is { Length: > 0 } next ? next : ValueOf(lines, "こうする"), lines);
    }
    /// <summary>
    /// The heading format must match ReflectionHead so the entry can be read back.
    /// </summary>
    private static Entry ReflectionEntry(string id, int count, DateTime at, string happened, string nextTime, string source)
        => new(id, count, at, nextTime,
        [$"## {id}｜回数 {count}", $"- 日時：{at:yyyy-MM-dd HH:mm:ss}", "- 起きたこと：" + OneLine(happened),
         "- 次からこうする：" + OneLine(nextTime), "- 出どころ：" + OneLine(source), Unconfirmed]);

    private static void WriteFile(string file, string head, List<Entry> entries)
    {
        // Refreshes 件数 and 更新 in the front matter on every write.
        head = SetFront(head, "件数", entries.Count.ToString());
        head = SetFront(head, "更新", DateTime.Now.ToString("yyyy-MM-dd"));
        var sb = new System.Text.StringBuilder(head).Append('\n');
        // Each entry is preceded by a blank line.
        foreach (Entry e in entries) sb.Append('\n').Append(string.Join("\n", e.Lines)).Append('\n');
        File.WriteAllText(file, NewLines(sb.ToString()), new System.Text.UTF8Encoding(false));
    }
    private static string NewId(string prefix, DateTime at, List<Entry> entries)
    {
        // Adds -2, -3 and so on until the id is free within the given entries.
        string id = $"{prefix}-{at:yyyyMMdd-HHmmss}";
        if (entries.All(x => x.Id != id)) return id;
        for (int i = 2; ; i++)
            if (entries.All(x => x.Id != id + "-" + i)) return id + "-" + i;
    }
    /// <summary>
    /// First line starting with "- label：", with the value trimmed, or "" when absent.
    /// </summary>
    private static string ValueOf(IEnumerable<string> lines, string label)
        => lines.Select(x => x.Trim()).Where(x => x.StartsWith("- " + label + "：", StringComparison.Ordinal))
            .Select(x => x[("- " + label + "：").Length..].Trim()).FirstOrDefault() ?? "";
    /// <summary>
    /// Removes all whitespace, so "a b" and "ab" count as the same cause.
    /// </summary>
    private static string Normalize(string text) => Regex.Replace(text ?? "", @"\s", "");
    /// <summary>
    /// Line breaks and the spaces around them become ／, keeping each field on one line. For
    /// example, "a\r\n  b" becomes "a／b".
    /// </summary>
    private static string OneLine(string text) => Regex.Replace((text ?? "").Trim(), @"\s*\r?\n\s*", "／");
    private static List<string> SplitLines(string text) => [.. text.Replace("\r\n", "\n").Split('\n')];
    /// <summary>
    /// Converts to LF first so existing CRLF pairs do not become CR CR LF.
    /// </summary>
    private static string NewLines(string text) => text.Replace("\r\n", "\n").Replace("\n", "\r\n");
    /// <summary>
    /// Strips only when the first line is "---" and a closing "---" follows; otherwise the text is
    /// returned with lines joined by LF.
    /// </summary>
    private static string StripFrontMatter(string markdown)
    {
        var lines = SplitLines(markdown);
        if (lines.Count == 0 || lines[0].Trim() != "---") return string.Join("\n", lines);
        int end = lines.FindIndex(1, x => x.Trim() == "---");
        return end < 0 ? string.Join("\n", lines) : string.Join("\n", lines.Skip(end + 1));
    }
    private static string FrontValue(string markdown, string key)
    {
        var lines = SplitLines(markdown);
        if (lines.Count == 0 || lines[0].Trim() != "---") return "";
        foreach (string line in lines.Skip(1))
        {
            if (line.Trim() == "---") break;
            // The key needs an ASCII colon directly after it. Without a closing "---", the search
            // runs to the end of the text.
            if (line.StartsWith(key + ":", StringComparison.Ordinal)) return line[(key.Length + 1)..].Trim();
        }
        return "";
    }
    private static string SetFront(string head, string key, string value)
    {
        var lines = SplitLines(head);
        if (lines.Count == 0 || lines[0].Trim() != "---") return head;
        int end = lines.FindIndex(1, x => x.Trim() == "---");
        if (end < 0) return head;
        // Searches only the lines between the opening and closing markers. A missing key is
        // inserted just before the closing line.
        int found = lines.FindIndex(1, end - 1, x => x.StartsWith(key + ":", StringComparison.Ordinal));
        if (found >= 0) lines[found] = key + ": " + value; else lines.Insert(end, key + ": " + value);
        return string.Join("\n", lines);
    }
}
