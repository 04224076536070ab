/*
 * Remembers, per task id, the newest chat timestamp a person has seen, kept in one small JSON file
 * per person under the "既読" subfolder of the data folder. The file is keyed by the signed-in user
 * key when the person asked about is the signed-in person, and by a sanitized name otherwise. Load
 * reads an older name file when the key file does not exist yet, but later saves go to the key
 * file. A message counts as unread when someone else wrote it and its At string sorts after the
 * stored mark. MarkRead advances the mark and saves at once, and Latest and TotalUnread apply the
 * same rule across a project's tasks.
 */
using System.IO;
using System.Text.Json;

namespace ProgressBoard;

/// <summary>
/// どこまで読んだかを、人・作業ごとに覚えておく印。
/// 会話は作業ファイルの中にあり、誰がどこまで読んだかは人ごとに違うので、
/// 印は作業ファイルには書かず、人ごとの小さなファイルにだけ置く。
/// </summary>
public sealed class ReadMarks
{
    /// <summary>作業ID → 読んだ所までの時刻（AtStamp）。これより後の書き込みが新しい。</summary>
    public Dictionary<string, string> LastRead { get; set; } = new();

    /// <summary>
    /// Stays empty only for the parameterless constructor, and Save then does nothing.
    /// </summary>
    private readonly string path = "";
    public ReadMarks() { }
    private ReadMarks(string path) => this.path = path;

    /// <summary>印を置く人のキー。空なら人の名前でファイルを決める。</summary>
    public static string? SignedInUserKey { get; set; }
    /// <summary>現在の参加者名。印ファイルはこの表示上の人につき1つ。</summary>
    public static string? SignedInPersonName { get; set; }

    /// <summary>今の行為者のキー由来ファイル。同じ人物で別ログイン分を混ぜない。</summary>
    private static string? KeyFileOf(string dataFolder, string person)
    {
        // Both names are trimmed and compared ordinally, so marks asked for any other person go to
        // the name file instead.
        if (string.IsNullOrWhiteSpace(SignedInUserKey)
            || !string.Equals((person ?? "").Trim(), (SignedInPersonName ?? "").Trim(), StringComparison.Ordinal))
            return null;
        // Only letters and digits survive, so "ab-12/x" becomes "ab12x", and a key with none of
        // them yields "id_.json".
        var key = new string(SignedInUserKey.Where(char.IsLetterOrDigit).ToArray());
        return Path.Combine(dataFolder, "既読", "id_" + key + ".json");
    }
    /// <summary>印ファイルの場所。キー由来のファイルが使えなければ、人の名前から決める。</summary>
    public static string FileOf(string dataFolder, string person)
        => KeyFileOf(dataFolder, person) ?? NameFileOf(dataFolder, person);

    /// <summary>ファイル名として使える形にした人の名前。「A/B」のような名前がそのままファイル名にならないようにする。</summary>
    private static string NameFileOf(string dataFolder, string person)
    {
        // Each character invalid in a file name becomes '_', so "A/B" maps to "A_B". A null or
        // empty name falls back to "既定".
        var safe = new string((person ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        if (safe.Length == 0) safe = "既定";
        return Path.Combine(dataFolder, "既読", safe + ".json");
    }

    public static ReadMarks Load(string dataFolder, string person)
    {
        var path = FileOf(dataFolder, person);
        var result = new ReadMarks(path);
        var readablePath = path;
        // When the key file is missing but a name file exists, its marks are read. The path kept
        // for Save stays the key file, so the name file is left untouched.
        try { if (!File.Exists(path) && KeyFileOf(dataFolder, person) is not null && File.Exists(NameFileOf(dataFolder, person))) readablePath = NameFileOf(dataFolder, person); } catch (Exception) { }
        try
        {
            // A missing or unparsable file leaves LastRead empty, so every message from others
            // counts as unread.
            if (File.Exists(readablePath)) { var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(readablePath)); if (loaded is not null) result.LastRead = loaded; }
        }
        catch (Exception) { }
        return result;
    }

    public void Save()
    {
        if (path.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The whole dictionary replaces the file, so marks are not merged with a copy saved
            // elsewhere.
            File.WriteAllText(path, JsonSerializer.Serialize(LastRead, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception) { /* 印が保存できなくても、使う上での支障にはしない */ }
    }

    /// <summary>この作業の、<paramref name="me"/> がまだ読めていない（自分のものではない）会話の数。</summary>
    public int UnreadCount(TaskData task, string me)
    {
        var chat = task?.Chat;
        if (chat is null || chat.Count == 0) return 0;
        string? seen = null;
        if (task is not null && LastRead.TryGetValue(task.Id ?? "", out var saved)) seen = saved;

        // Own messages, matched after trimming, never count. Otherwise a message is unread when no
        // mark exists, or when its At is ordinally greater than the mark, so an equal stamp counts
        // as read.
        return chat.Where(m => IsUnread(m, seen, me)).Count();
    }

    /// <summary>この会話行が、<paramref name="me"/> にとって未読か。自分の発言は、値の保存経路に依らず一度も既読にしない。</summary>
    public bool IsUnread(ChatMessage message, string? seen, string me)
        => !string.Equals(message.Speaker?.Trim(), me?.Trim(), StringComparison.Ordinal)
           && (string.IsNullOrEmpty(seen) || string.CompareOrdinal(message.At ?? "", seen) > 0);

    /// <summary>この作業を開けた、つまり今ある発言はすべて読んだ、という印を置く。</summary>
    public void MarkRead(TaskData task)
    {
        var chat = task?.Chat;
        // Nothing is recorded for an empty chat or a blank task id.
        if (chat is null || chat.Count == 0 || string.IsNullOrWhiteSpace(task!.Id)) return;
        var latest = "";
        // The greatest stamp is taken by ordinal comparison rather than the last message, so the
        // chat's order does not matter.
        foreach (var m in chat) if (string.CompareOrdinal(m.At ?? "", latest) > 0) latest = m.At ?? "";
        // When every message lacks a stamp, no mark is stored.
        if (latest.Length == 0) return;
        LastRead[task.Id] = latest;
        // Each call writes the file, so MarkAllRead saves once for every task with chat.
        Save();
    }

    /// <summary>物件の、段に依らない全作業を読んだ、という印にする。</summary>
    public void MarkAllRead(ProjectData? project)
    {
        foreach (var task in project?.Tasks ?? new()) MarkRead(task);
    }

    /// <summary>最近の発言を新しい順に limit 件。段で絞れる。</summary>
    public IReadOnlyList<Line> Latest(ProjectData? project, string me, string stepId = "", int limit = 20)
    {
        var lines = new List<Line>();
        foreach (var task in project?.Tasks ?? new())
        {
            // An empty stepId keeps tasks of all steps.
            if (stepId.Length > 0 && !string.Equals(task.StepId ?? "", stepId, StringComparison.Ordinal)) continue;
            var chat = task.Chat;
            if (chat is null || chat.Count == 0) continue;
            string? seen = null;
            // TryGetValue leaves seen null for an unmarked task, making every message from others
            // unread.
            LastRead.TryGetValue(task.Id ?? "", out seen);
            foreach (var m in chat)
                lines.Add(new Line(task, m, IsUnread(m, seen, me)));
        }
        // Messages from all tasks are merged and sorted by At descending. The sort is stable, so
        // ties keep task then chat order. A limit below 1 still returns one line.
        return lines.OrderByDescending(x => x.Message.At ?? "", StringComparer.Ordinal).Take(Math.Max(1, limit)).ToList();
    }

    /// <summary>まだ読めていない会話の数。その人の段に絞れる。</summary>
    public int TotalUnread(ProjectData? project, string me, string stepId = "")
    {
        var total = 0;
        foreach (var task in project?.Tasks ?? new())
        {
            if (stepId.Length > 0 && !string.Equals(task.StepId ?? "", stepId, StringComparison.Ordinal)) continue;
            // Sums the per-task count, so the mark and own-message rules are the same as in
            // UnreadCount.
            total += UnreadCount(task, me);
        }
        return total;
    }

    public sealed record Line(TaskData Task, ChatMessage Message, bool Unread);
}
