/*
 * Keeps the shared list of requests — schedule changes, SOS calls, owner-assignment and AI kinds —
 * as one JSON array in a single file. Each change loads the whole list, edits it in memory and
 * rewrites the file. A request starts at OpenStatus and moves once, through Decide, to accepted,
 * rejected or cancelled, because OpenItem refuses anything already decided. Listing methods load
 * in read-only mode, so a damaged file shows as empty, while changing methods throw instead of
 * overwriting it. Timestamps come from an injectable clock in one fixed format that sorts as text.
 */
using System.IO;
using System.Text.Json;
using AltaRo;

namespace ProgressBoard;

/// <summary>
/// 日程の変更依頼やSOSなど、お願いの出し方と返し方。
/// 保存は共有ファイルに書き込めれば足りて、通知は別にしない。
/// </summary>
public sealed class RequestLogic
{
    /// <summary>
    /// The duplicate check, the inbox and SOS queries, and OpenItem all match this exact value.
    /// </summary>
    public const string OpenStatus = "お願い中";
    public const string OwnerRequestKind = "責任者を決めてください";
    /// <summary>
    /// The relaxed encoder keeps the Japanese text literal in the file.
    /// </summary>
    private readonly JsonSerializerOptions json = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly string path;
    private readonly Func<DateTime> clock;

    public RequestLogic(string? path = null, Func<DateTime>? clock = null)
    {
        // A caller can pass its own file path and clock, otherwise the shared file and local time
        // are used.
        this.path = path ?? AltaRo.NwsPaths.SharedFile("プロジェクト管理", "お願い.json");
        this.clock = clock ?? (() => DateTime.Now);
    }

    /// <summary>この名前（の行為者）が「決める人」か。</summary>
    public static bool IsAdmin(string? name)
        => string.Equals(name?.Trim(), NwsNames.Current("プロジェクト管理").Apply("{決める人}"), StringComparison.Ordinal);

    /// <summary>すべてのお願い。誰のでも読める（誰が何を頼んでいるかは共有）。</summary>
    public IReadOnlyList<ScheduleRequest> All() => Prioritize(Load(readOnly: true));

    /// <summary>
    /// 出す。同じ対象にお願い中のものがあれば、増やさない
    /// （同じお願いを何通も送れてしまうのを防ぐ）。
    /// </summary>
    public ScheduleRequest Create(string kind, string from, string to,
        string targetId, string currentDate, string wishDate, string reason)
    {
        kind = kind?.Trim() ?? "";
        reason = reason?.Trim() ?? "";
        targetId = targetId?.Trim() ?? "";
        if (reason.Length == 0) throw new ArgumentException("理由を入力してください。", nameof(reason));
        // Besides the four literal kinds, only kinds that ProductKinds recognizes as AI proposal
        // or AI help pass.
        if (kind is not ("SOS" or "変更依頼" or OwnerRequestKind or "上限超えの緊急")
            && !ProductKinds.IsAiProposal(kind) && !ProductKinds.IsAiHelp(kind))
            throw new ArgumentException("種類が正しくありません。", nameof(kind));
        // A yyyy-MM-dd wish date is required except for SOS, owner, "AI相談" and over-limit
        // emergency requests, so other AI kinds need one too.
        if (kind is not "SOS" and not OwnerRequestKind and not "AI相談" and not "上限超えの緊急" && !ValidDate(wishDate))
            throw new ArgumentException("希望する日をyyyy-MM-ddで入力してください。", nameof(wishDate));

        // Without readOnly a damaged file throws InvalidOperationException here, before anything
        // is written.
        var items = Load();
        // Any open request on the same target blocks a new one, whatever its kind. For AI proposal
        // kinds only an open one with the same trimmed wish date blocks, so proposals for
        // different days can coexist.
        if (items.Any(x => x.Status == OpenStatus && x.TargetId == targetId
                           && (!ProductKinds.IsAiProposal(kind) || x.WishDate == wishDate?.Trim())))
            throw new InvalidOperationException("同じ対象にお願い中の依頼があります。");

        // SOS and owner requests get an empty WishDate even if one was passed.
        var request = new ScheduleRequest
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = kind,
            From = from?.Trim() ?? "",
            To = to?.Trim() ?? "",
            TargetId = targetId,
            CurrentDate = currentDate?.Trim() ?? "",
            WishDate = kind is "SOS" or OwnerRequestKind ? "" : wishDate?.Trim() ?? "",
            Reason = reason,
            Status = OpenStatus,
            CreatedAt = Stamp()
        };
        items.Add(request);
        Save(items);
        return request;
    }

    /// <summary>受ける。返す値は、希望された日。</summary>
    public string Accept(string id, string decidedBy)
    {
        // Throws KeyNotFoundException for an unknown id and InvalidOperationException if the
        // request is already decided.
        var (items, item) = OpenItem(id);
        EnsureDecider(item, decidedBy);
        Decide(item, "受けた", decidedBy, "");
        Save(items);
        // Returns the stored wish date, which is empty for SOS and owner requests.
        return item.WishDate;
    }

    /// <summary>断る。返事が空のままにしない（なぜ断ったか残す）。</summary>
    public void Reject(string id, string decidedBy, string answer)
    {
        // The answer is checked before the file is read, so a blank reason changes nothing.
        if (string.IsNullOrWhiteSpace(answer))
            throw new ArgumentException("断る理由を入力してください。", nameof(answer));
        var (items, item) = OpenItem(id);
        EnsureDecider(item, decidedBy);
        Decide(item, "断った", decidedBy, answer.Trim());
        Save(items);
    }

    /// <summary>出したあと気が変わったら取り消す。出した本人にだけ。</summary>
    public void Cancel(string id, string from)
    {
        var (items, item) = OpenItem(id);
        // Only the exact trimmed sender, compared ordinally, may cancel; the decider check is not
        // used here.
        if (!string.Equals(item.From, from?.Trim(), StringComparison.Ordinal))
            throw new UnauthorizedAccessException("出した本人だけが取り消せます。");
        Decide(item, "取り消した", from?.Trim() ?? "", "");
        Save(items);
    }

    /// <summary>あてて来ている、お願い中の依頼（決められる人の受信箱）。SOSはここに出ない：誰でも見える呼びかけであって、ひとりの返事を待つものではない。</summary>
    public IReadOnlyList<ScheduleRequest> OpenFor(string person)
        => Prioritize(Load(readOnly: true).Where(x => x.Status == OpenStatus && x.Kind != "SOS"
                                        && x.To == person?.Trim()));

    /// <summary>開いているSOS（誰でも見える：手が空いている人が、行ける／行けないを返す）。</summary>
    public IReadOnlyList<ScheduleRequest> OpenSos()
        => Load(readOnly: true).Where(x => x.Status == OpenStatus && x.Kind == "SOS").ToList();
        /// <summary>
        /// Each key OwnerCheck reports as missing gets an open request from the AI name to the
        /// decider, unless one is already open for that target. Open owner requests whose target is
        /// no longer reported are then accepted in the decider's name. The file is rewritten even
        /// when nothing changed.
        /// </summary>
        public void SyncMissingOwners(BoardData data, ProgressStepSettings settings)
        {
            // A damaged file is left as it is; the owner requests are synced once it reads again.
            List<ScheduleRequest> items;
            try { items = Load(); }
            catch (InvalidOperationException) { return; }
            var ai = NwsNames.Current("プロジェクト管理").Apply("{AI主}");
            var boss = NwsNames.Current("プロジェクト管理").Apply("{決める人}");
            var missingTargets = new HashSet<string>(StringComparer.Ordinal);
            foreach (var project in data.Projects ?? new())
            {
                foreach (var key in OwnerCheck.MissingOwners(project, settings))
                {
                    // Example: project "X" with missing key "k" gives the target "owner:X:k",
                    // which is what later calls match on.
                    var target = "owner:" + project.Name + ":" + key;
                    missingTargets.Add(target);
                    if (!items.Any(x => x.Kind == OwnerRequestKind && x.TargetId == target && x.Status == OpenStatus))
                        items.Add(new ScheduleRequest { Id = Guid.NewGuid().ToString("N"), Kind = OwnerRequestKind, From = ai, To = boss, TargetId = target, Reason = settings.NameOf(key) + "の責任者が決まっていません。日程が引けません", Status = OpenStatus, CreatedAt = Stamp() });
                }
            }
            // A request closes this way once its owner is set or its project is gone from data.
            foreach (var item in items.Where(x => x.Kind == OwnerRequestKind && x.Status == OpenStatus && !missingTargets.Contains(x.TargetId))) Decide(item, "受けた", boss, "");
            Save(items);
        }

        /// <summary>
        /// Owner requests come first, then by CreatedAt. The fixed-width stamp makes this ordinal
        /// sort chronological. OpenSos does not use it and keeps file order.
        /// </summary>
        private static IReadOnlyList<ScheduleRequest> Prioritize(IEnumerable<ScheduleRequest> items)
            => items.OrderBy(x => x.Kind == OwnerRequestKind ? 0 : 1).ThenBy(x => x.CreatedAt, StringComparer.Ordinal).ToList();

    // SOSは「決める人」でなく「誰か」が返事する（どこへ行けるかは本人にしかわからない）。
    private void EnsureDecider(ScheduleRequest item, string person)
    {
        person = person?.Trim() ?? "";
        // An SOS may be answered by any non-empty name other than its sender, and every other kind
        // only by its exact To.
        if (!(item.Kind == "SOS"
            ? person.Length > 0 && person != item.From
            : person == item.To))
            throw new UnauthorizedAccessException("相手だけが返事できます。");
    }

    private (List<ScheduleRequest> Items, ScheduleRequest Item) OpenItem(string id)
    {
        var items = Load();
        // With duplicate ids the first one in the file is used.
        var item = items.FirstOrDefault(x => x.Id == id) ?? throw new KeyNotFoundException("お願いが見つかりません。");
        if (item.Status != OpenStatus) throw new InvalidOperationException("このお願いは既に決まっています。");
        return (items, item);
    }

    /// <summary>
    /// Changes only the object in memory, so each caller saves the list afterwards.
    /// </summary>
    private void Decide(ScheduleRequest item, string status, string person, string answer)
    {
        item.Status = status;
        item.Answer = answer;
        item.DecidedBy = person?.Trim() ?? "";
        item.DecidedAt = Stamp();
    }

    /// <summary>
    /// The invariant culture and 24-hour pattern keep stamps fixed-width, which is what the ordinal
    /// sorts rely on.
    /// </summary>
    private string Stamp() => clock().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The format is exact, so a month or day without its leading zero fails.
    /// </summary>
    private static bool ValidDate(string? value)
        => DateTime.TryParseExact(value?.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);

    private List<ScheduleRequest> Load(bool readOnly = false)
    {
        try
        {
            var items = File.Exists(path)
                ? JsonSerializer.Deserialize<List<ScheduleRequest>>(File.ReadAllText(path))
                : new List<ScheduleRequest>();
            // A file holding JSON null reads as an empty list.
            return items ?? new List<ScheduleRequest>();
        }
        // A damaged file reads as empty only for showing; a change refuses, so its save does not
        // overwrite the requests kept in the file.
        catch (JsonException) when (readOnly) { return new List<ScheduleRequest>(); }
        catch (JsonException e) { throw new InvalidOperationException("お願いのファイルを読めません。", e); }
    }

    private void Save(List<ScheduleRequest> items)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The whole list replaces the file, creating the folder first when the path names one.
        File.WriteAllText(path, JsonSerializer.Serialize(items, json));
    }
}
