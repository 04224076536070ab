/*
 * Keeps calendar export settings in a JSON file, turns calendar events into iCalendar text and
 * writes it to disk, and manages each member's planned work dates on a task. Settings are read,
 * changed and written back as a whole, so keys this code does not model are carried through. Both
 * the settings and the ICS text go through NonDestructiveFile.WriteText with a callback that
 * re-reads the written temporary file and throws if its content is unusable. Work-plan edits
 * change TaskData.WorkPlans in place, and only the member named by the actor may make them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProgressBoard
{
    /// <summary>
    /// JSON property names are fixed by the attributes, and the extension-data dictionary keeps any
    /// unknown keys, so a load-then-save round trip does not drop them.
    /// </summary>
    public sealed class CalendarExportSettings
    {
        [System.Text.Json.Serialization.JsonPropertyName("出す先")]
        public CalendarTarget Target { get; set; }
        [System.Text.Json.Serialization.JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement> AdditionalData { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("見る人")]
        public string Viewer { get; set; } = "みんな";
        [System.Text.Json.Serialization.JsonPropertyName("見せ方")]
        public string ViewMode { get; set; } = "月表示";
        [System.Text.Json.Serialization.JsonPropertyName("天気地域")]
        public string WeatherRegion { get; set; } = "東京";
        [System.Text.Json.Serialization.JsonPropertyName("人ごとの見る人")]
        public Dictionary<string, string> ViewerByPerson { get; set; } = new();
        /// <summary>
        /// Looks up the trimmed name in ViewerByPerson. A blank person, a missing entry or a blank
        /// stored value all yield "みんな", not the Viewer property.
        /// </summary>
        public string ViewerFor(string person)
        {
            string name = (person ?? "").Trim();
            return name.Length > 0 && (ViewerByPerson ?? new()).TryGetValue(name, out string viewer) && !string.IsNullOrWhiteSpace(viewer)
                ? viewer
                : "みんな";
        }
        /// <summary>
        /// Viewer is set even when the person is blank; in that case it is the only change.
        /// </summary>
        public void SetViewerFor(string person, string viewer)
        {
            Viewer = viewer;
            string name = (person ?? "").Trim();
            if (name.Length == 0) return;
            (ViewerByPerson ??= new())[name] = viewer;
        }
    }

    public static class CalendarExport
    {
        /// <summary>
        /// A missing file, JSON that deserializes to null, a null Target or any exception all
        /// return CalendarTarget.専用.
        /// </summary>
        public static CalendarTarget LoadTarget(string path)
        {
            try
            {
                return System.IO.File.Exists(path)
                    ? System.Text.Json.JsonSerializer.Deserialize<CalendarExportSettings>(System.IO.File.ReadAllText(path))?.Target ?? CalendarTarget.専用
                    : CalendarTarget.専用;
            }
            catch { return CalendarTarget.専用; }
        }

        /// <summary>
        /// Loads the whole settings object so other settings and extra keys survive. If the file
        /// cannot be read, LoadSettings returns defaults, and those defaults are saved with the new
        /// target.
        /// </summary>
        public static void SaveTarget(string path, CalendarTarget target)
        {
            var settings = LoadSettings(path);
            settings.Target = target;
            SaveSettings(path, settings);
        }

        public static CalendarExportSettings LoadSettings(string path)
        {
            try
            {
                return System.IO.File.Exists(path)
                    ? System.Text.Json.JsonSerializer.Deserialize<CalendarExportSettings>(System.IO.File.ReadAllText(path)) ?? new()
                    : new();
            }
            catch { return new(); }
        }

        public static void SaveSettings(string path, CalendarExportSettings settings)
        {
            string json = System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            // When the file already holds the same text, no write happens. An IOException during
            // this check is ignored and the write goes ahead; other exceptions propagate.
            try
            {
                if (System.IO.File.Exists(path)
                    && System.IO.File.ReadAllText(path) == json)
                    return;
            }
            catch (System.IO.IOException)
            {
            }
            NonDestructiveFile.WriteText(
                path,
                json,
                "カレンダー設定更新前",
                temporaryPath =>
                {
                    // The callback throws when the temporary file's content deserializes to null.
                    string written = System.IO.File.ReadAllText(temporaryPath);
                    if (System.Text.Json.JsonSerializer.Deserialize<CalendarExportSettings>(written) is null)
                        throw new System.IO.InvalidDataException("カレンダー設定を確認できませんでした。");
                });
        }
        /// <summary>
        /// Events whose Date does not parse are skipped. A blank Id gets a fresh GUID on every
        /// call, so that event's UID differs between exports.
        /// </summary>
        public static string BuildIcs(IEnumerable<CalendarEvent> events, DateTime utcNow)
        {
            var raw = new List<string>
            {
                "BEGIN:VCALENDAR",
                "VERSION:2.0",
                "PRODID:-//Sample Office//プロジェクト管理//JA"
            };
            foreach (CalendarEvent item in events)
            {
                if (!CalendarLogic.TryDate(item.Date, out DateTime day)) continue;
                raw.Add("BEGIN:VEVENT");
                raw.Add("UID:" + Escape(string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id) + "@sample-office");
                // DTSTAMP is always written in UTC with a trailing Z.
                raw.Add("DTSTAMP:" + utcNow.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture));
                if (item.IsAllDay)
                {
                    // In iCalendar an all-day DTEND is exclusive, so one day is added. An event on
                    // day D with no usable end date gets DTSTART D and DTEND D+1.
                    DateTime end = CalendarLogic.TryDate(item.EndDate, out DateTime parsedEnd) ? parsedEnd.AddDays(1) : day.AddDays(1);
                    raw.Add("DTSTART;VALUE=DATE:" + day.ToString("yyyyMMdd"));
                    raw.Add("DTEND;VALUE=DATE:" + end.ToString("yyyyMMdd"));
                }
                else
                {
                    // Timed events are written as local times with no Z or TZID. A StartTime of
                    // "09:30" becomes "T093000".
                    raw.Add("DTSTART:" + LocalDateTime(day, item.StartTime));
                    DateTime endDay = CalendarLogic.TryDate(item.EndDate, out DateTime parsedEnd) ? parsedEnd : day;
                    raw.Add("DTEND:" + LocalDateTime(endDay, item.EndTime));
                }
                raw.Add("SUMMARY:" + Escape(item.Title));
                raw.Add("DESCRIPTION:" + Escape(item.Note));
                raw.Add("LOCATION:" + Escape(item.Place));
                raw.Add("END:VEVENT");
            }
            raw.Add("END:VCALENDAR");
            // Each line is folded first, then all lines are joined with CRLF and end with a final
            // CRLF. WriteIcs's check depends on that ending.
            return string.Join("\r\n", raw.SelectMany(line => Fold(line))) + "\r\n";
        }

        /// <summary>
        /// UTF-8 is written without a BOM, so the file starts with "BEGIN:VCALENDAR" and passes the
        /// callback's StartsWith check.
        /// </summary>
        public static void WriteIcs(string path, IEnumerable<CalendarEvent> events)
        {
            NonDestructiveFile.WriteText(
                path,
                BuildIcs(events, DateTime.UtcNow),
                "ICS更新前",
                temporaryPath =>
                {
                    string written = System.IO.File.ReadAllText(temporaryPath);
                    if (!written.StartsWith("BEGIN:VCALENDAR", StringComparison.Ordinal)
                        || !written.EndsWith("END:VCALENDAR\r\n", StringComparison.Ordinal))
                        throw new System.IO.InvalidDataException("ICSファイルを確認できませんでした。");
                },
                new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Every exception from WriteIcs is caught and returned through error instead of being
        /// thrown.
        /// </summary>
        public static bool TryWriteIcs(string path, IEnumerable<CalendarEvent> events, out Exception? error)
        {
            try { WriteIcs(path, events); error = null; return true; }
            catch (Exception ex) { error = ex; return false; }
        }

        /// <summary>
        /// Maps an exception to a fixed user message. Subclasses of IOException take the first
        /// branch. UnauthorizedAccessException does not derive from IOException, so it reaches the
        /// second.
        /// </summary>
        public static string SafeReason(Exception error)
        {
            if (error is System.IO.IOException)
                return "保存先を使えません。ほかの保存が終わっているか確認し、もう一度お試しください。";
            if (error is UnauthorizedAccessException)
                return "保存する権限がありません。管理者へ確認してください。";
            return "保存できませんでした。入力内容は変更していません。もう一度お試しください。";
        }

        /// <summary>
        /// A time that is not exactly "HH:mm" falls back to midnight, T000000.
        /// </summary>
        static string LocalDateTime(DateTime date, string time)
        {
            if (!DateTime.TryParseExact(time, "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime parsed))
                return date.ToString("yyyyMMdd") + "T000000";
            return date.ToString("yyyyMMdd") + "T" + parsed.ToString("HHmmss");
        }
        /// <summary>
        /// Backslashes are doubled first so the ones added later are not doubled again. CRLF is
        /// replaced before LF so it becomes a single \n.
        /// </summary>
        static string Escape(string text) => (text ?? "")
            .Replace("\\", "\\\\")
            .Replace("\r\n", "\\n")
            .Replace("\n", "\\n")
            .Replace(",", "\\,")
            .Replace(";", "\\;");
        /// <summary>
        /// Splits a line into pieces of at most 75 UTF-8 bytes. Continuation pieces start with a
        /// space, so they carry 74 bytes of content.
        /// </summary>
        static IEnumerable<string> Fold(string line)
        {
            var part = new System.Text.StringBuilder();
            int bytes = 0;
            bool continuation = false;
            // Splitting by Rune keeps multi-byte characters whole. A line of 80 ASCII characters
            // yields 75 characters, then " " plus 5. Three-byte characters fit 25 to the first
            // piece and 24 to each later one. An empty line yields one empty string.
            foreach (System.Text.Rune rune in line.EnumerateRunes())
            {
                int size = rune.Utf8SequenceLength;
                int limit = continuation ? 74 : 75;
                if (bytes + size > limit)
                {
                    yield return (continuation ? " " : "") + part;
                    part.Clear();
                    bytes = 0;
                    continuation = true;
                }
                part.Append(rune);
                bytes += size;
            }
            yield return (continuation ? " " : "") + part;
        }
    }

    /// <summary>
    /// Only the member named by the actor may change that member's work plan, and the check is an
    /// ordinal comparison after trimming.
    /// </summary>
    public static class WorkPlanLogic
    {
        /// <summary>
        /// A blank actor is always refused, and a null member never matches.
        /// </summary>
        public static bool CanEdit(string actor, string member) =>
            !string.IsNullOrWhiteSpace(actor) && string.Equals(actor.Trim(), member?.Trim(), StringComparison.Ordinal);

        public static WorkPlan AddDate(TaskData task, string actor, string member, string date,
            string role = "", string note = "")
        {
            actor = actor?.Trim() ?? "";
            member = member?.Trim() ?? "";
            date = date?.Trim() ?? "";
            // The permission check runs before the empty-field check. A blank date is rejected,
            // but a non-blank date is stored without being parsed.
            if (!CanEdit(actor, member))
                throw new UnauthorizedAccessException("自分の作業予定だけを変更できます。");
            if (member.Length == 0 || date.Length == 0)
                throw new ArgumentException("人と日付を入力してください。");
            // Plans are matched on the trimmed Member. Role, note and CreatedAt (local time) are
            // set only when a new plan is created; an existing plan keeps its values.
            var plan = (task.WorkPlans ??= new()).FirstOrDefault(x =>
                string.Equals(x.Member?.Trim(), member, StringComparison.Ordinal));
            if (plan is null)
            {
                plan = new WorkPlan
                {
                    Member = member,
                    Role = role?.Trim() ?? "",
                    Note = note?.Trim() ?? "",
                    CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                };
                task.WorkPlans.Add(plan);
            }
            plan.Dates ??= new();
            // Dates are compared ordinally, so adding the same date twice keeps one copy.
            if (!plan.Dates.Contains(date, StringComparer.Ordinal))
                plan.Dates.Add(date);
            return plan;
        }

        public static bool RemoveDate(TaskData task, string actor, string member, string date)
        {
            if (!CanEdit(actor, member))
                throw new UnauthorizedAccessException("自分の作業予定だけを変更できます。");
            var plan = (task.WorkPlans ??= new()).FirstOrDefault(x =>
                string.Equals(x.Member?.Trim(), member?.Trim(), StringComparison.Ordinal));
            if (plan is null) return false;
            // Trimmed dates are compared on both sides, and every match is removed.
            bool changed = (plan.Dates ??= new()).RemoveAll(x => string.Equals(x?.Trim(),
                date?.Trim(), StringComparison.Ordinal)) > 0;
            // A plan whose date list is now empty is removed. This also happens when nothing
            // matched but the list was already empty, and the method still returns false.
            if (plan.Dates.Count == 0) task.WorkPlans.Remove(plan);
            return changed;
        }

        /// <summary>
        /// Only the date parts are compared, so work on the due day itself is not late. If either
        /// value does not parse, the result is false.
        /// </summary>
        public static bool IsLate(string date, string stepDue) =>
            CalendarLogic.TryDate(date, out DateTime planned) &&
            CalendarLogic.TryDate(stepDue, out DateTime due) && planned.Date > due.Date;
    }
}
