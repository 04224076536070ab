/*
 * Queues the board's current chat threads and schedules for sending to the phone, skipping any
 * item whose fingerprint equals the one recorded in a ledger file. For each project it builds
 * either one whole-board thread, or a project thread plus one per L, M and S entry, along with
 * each schedule in the hierarchy; calendar events with no project are grouped by schedule id. New
 * or changed items get their new fingerprint in the in-memory ledger, which is written back only
 * when the queue accepts at least one item. Nothing happens while the send setting gate is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ProgressBoard.Application.Mobile;

/// <summary>
/// いま板にあるチャットと予定を、スマホへの送信予約に積む。
///
/// スマホを入れる前に書かれたものや、送信の設定がオフだったあいだに書かれたものは
/// 送信予約に積まれていないので、ここで追いつかせます。
///
/// 同じ中身が二度積まれないように、送った印は送信予約とは別の台帳（送った印.json）に持ちます。
/// </summary>
public static class A03MobileCatchUp
{
    public const string LedgerFile = "送った印.json";

    static string LedgerPath(string placeRoot)
        => Path.Combine(MobilePendingImporter.A03MobileDir(placeRoot), LedgerFile);

    /// <summary>
    /// A missing file, JSON null or malformed JSON gives an empty ledger, so everything is queued
    /// again once; I/O errors are not caught here and reach Run's handler.
    /// </summary>
    static Ledger Load(string placeRoot)
    {
        var path = LedgerPath(placeRoot);
        try
        {
            return System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<Ledger>(System.IO.File.ReadAllText(path)) ?? new Ledger()
                : new Ledger();
        }
        catch (JsonException)
        {
            // 台帳が読めないときは空の台帳から始めます。
            return new Ledger();
        }
    }

    static void Save(string placeRoot, Ledger ledger)
    {
        var path = LedgerPath(placeRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The ledger is written to a temporary file and then swapped in with Replace or Move, so a
        // half-written file never takes the ledger's name; the finally block clears any leftover
        // temporary file and ignores errors while deleting it.
        var tmp = path + ".書き込み中";
        try
        {
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(ledger));
            if (System.IO.File.Exists(path)) System.IO.File.Replace(tmp, path, null);
            else System.IO.File.Move(tmp, path);
        }
        finally
        {
            try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// 印は中身の押印（比較用の指紋）。
    /// </summary>
    static string Print(object value)
        => Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)))).Substring(0, 16);

    /// <summary>
    /// チャットと予定を、送信予約に積む。送信予約に積めた件数を返す。
    /// 送信の設定がオフのあいだは <b>何も積みません</b>（印も進めない）。
    /// 読み書きに失敗したときは 0 を返します。
    /// </summary>
    public static int Run(string placeRoot, Guid tenantId, BoardData data,
        ProgressStepSettings? steps, IReadOnlyList<CalendarEvent> calendar,
        CompanyPeople people, DateTime nowUtc)
    {
        try
        {
            // With the gate closed, Run returns before loading or saving the ledger.
            if (!MobileSettingGate.Evaluate(placeRoot, tenantId).Open) return 0;

            var ledger = Load(placeRoot);
            var threads = new List<MobileSendQueue.Thread>();
            var schedules = new List<MobileSendQueue.Schedule>();

            foreach (var project in data.Projects ?? new List<ProjectData>())
            {
                var hierarchy = ProjectHierarchyCompatibility.Read(project, steps);
                // In individual mode the keys come in this order: null for the project thread,
                // then each major, each of its middles, and each middle's small tasks, every
                // parent before its children.
                var whole = ProjectHierarchyCompatibility.IsWholeChat(hierarchy);

                // 全体の方式ならプロジェクトごとに 1 口、個別の方式ならプロジェクト全体の口と L・M・S ごとの口です。
                foreach (var key in whole ? new ProjectTaskRef?[] { null } : hierarchy.Majors.SelectMany(l => l.Middles
                    .SelectMany(m => m.SmallTasks.Select(s => new ProjectTaskRef(l.MajorId, m.MiddleId, s.SmallTaskId))
                        .Prepend(new ProjectTaskRef(l.MajorId, m.MiddleId))).Prepend(new ProjectTaskRef(l.MajorId)))
                    .Cast<ProjectTaskRef?>().Prepend(null))
                {
                    MobileSendQueue.Thread thread;
                    // A key whose thread cannot be built is skipped, and the loop goes on with the
                    // next key of the same project.
                    try { thread = A03MobileSender.ThreadOf(project, steps, key, people); }
                    catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                        or KeyNotFoundException)
                    { continue; }   // 口を作れないプロジェクトは飛ばす
                    if (thread is null) continue;
                    // The fingerprint covers mode, epoch, title, participants and message ids
                    // only, so a change to a message's text alone leaves it unchanged.
                    var print = Print(new
                    {
                        thread.Mode,
                        thread.ModeEpoch,
                        thread.Title,
                        People = thread.Participants,
                        Messages = thread.Messages.Select(m => m.MessageId),
                    });
                    if (!(ledger.Threads.TryGetValue(thread.ThreadId, out var old) && old == print))
                    {
                        threads.Add(thread);
                        ledger.Threads[thread.ThreadId] = print;
                    }
                }

                foreach (var scheduleTask in hierarchy.Schedules)
                {
                    var schedule = A03MobileSender.ScheduleOf(project, scheduleTask, people);
                    if (schedule is null) continue;   // 見せ先を持たない予定は積まない
                    // For revision 3 this is "r3-" followed by 16 hex digits; a new revision or
                    // different occurrences gives a different value and the schedule is queued
                    // again.
                    var print = $"r{schedule.Revision}-{Print(schedule.Occurrences)}";
                    if (!(ledger.Schedules.TryGetValue(schedule.ScheduleId.ToString("N"), out var old) && old == print))
                    {
                        schedules.Add(schedule);
                        ledger.Schedules[schedule.ScheduleId.ToString("N")] = print;
                    }
                }
            }

            // Only events with a schedule id, no project, and an Origin other than "mobile" are
            // taken here.
            foreach (var group in calendar
                .Where(x => x.ScheduleId != Guid.Empty && x.ProjectId == Guid.Empty && x.Origin != "mobile")
                .GroupBy(x => x.ScheduleId))
            {
                var schedule = A03MobileSender.CalendarScheduleOf(group.ToList(), people);
                if (schedule is null) continue;
                var print = $"r{schedule.Revision}-{Print(schedule.Occurrences)}";
                if (!(ledger.Schedules.TryGetValue(schedule.ScheduleId.ToString("N"), out var old) && old == print))
                {
                    schedules.Add(schedule);
                    ledger.Schedules[schedule.ScheduleId.ToString("N")] = print;
                }
            }

            if (threads.Count == 0 && schedules.Count == 0) return 0;

            // The batch id includes the current ticks, so two runs with the same items still get
            // different batch ids.
            var batch = $"a03-catchup-{Print(new
            {
                Threads = threads.Select(t => t.ThreadId),
                Schedules = schedules.Select(s => s.ScheduleId + ":" + s.Revision),
                Now = nowUtc.Ticks,
            })}";
            // 積めたときだけ印を進める。
            var count = MobileSendQueue.Enqueue(placeRoot, tenantId, batch, schedules, threads, nowUtc).Count;
            // If nothing was queued, the ledger is not saved, so the same items are tried again on
            // the next run.
            if (count > 0) Save(placeRoot, ledger);
            return count;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or JsonException)
        {
            // On these errors the ledger is not saved, so the next run compares against the old
            // fingerprints.
            return 0;
        }
    }

    /// <summary>
    /// The ledger is serialized with default JSON options; both maps use ordinal key comparison.
    /// </summary>
    sealed class Ledger
    {
        /// <summary>チャットの口ごとの印（キーは口の ID）。</summary>
        public Dictionary<string, string> Threads { get; set; } = new(StringComparer.Ordinal);

        /// <summary>予定ごとの印（キーは予定 ID の N 形式）。</summary>
        public Dictionary<string, string> Schedules { get; set; } = new(StringComparer.Ordinal);
    }
}
