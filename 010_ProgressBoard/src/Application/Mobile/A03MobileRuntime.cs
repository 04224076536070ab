/*
 * Drives data exchange with mobile devices. A context built from the central session and the
 * server address gates every entry point, and without one each method returns at once. Start runs
 * import, catch-up and send once in the background, then sets up one five-minute timer that
 * repeats them in the same order. The save hooks for projects, chats, schedules and calendar
 * events queue items, then call SendNowAsync without awaiting it. Import and send each hold an
 * Interlocked flag, so an overlapping second call returns null instead of waiting. Current, Post
 * and AfterImported are settable delegates, so the context, the HTTP transport and the UI refresh
 * can be replaced.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LandeRia.Wpf;
using AltaRo;

namespace ProgressBoard.Application.Mobile;

/// <summary>起動時と 5 分ごとに取り込み・回収・送りを動かす。
/// タイマはメインスレッドの DispatcherTimer。取り込みと回収は ThreadPool で走らせ、UI を止めない。</summary>
public static class A03MobileRuntime
{
    /// <summary>中央セッションとサーバの住所から文脈を作る。揃わなければ null（動かさない）。</summary>
    public static Func<Context?> Current { get; set; } = () =>
    {
        // A missing login, an empty tenant, a blank session handle or a blank server address each
        // yield a null context, and a null context stops every entry point.
        CentralSessionContext? central = App.BrokerLogin?.CentralSession;
        string server = NwsSettings.ServerUrlFromLauncher();
        if (central == null || central.TenantId == Guid.Empty
            || string.IsNullOrWhiteSpace(central.SessionHandle) || string.IsNullOrWhiteSpace(server))
        {
            return null;
        }
        // The place root is the parent of the auth folder. The trailing separator is trimmed first
        // so that GetDirectoryName goes up one level: a folder ending in auth\ yields the folder
        // that contains auth. A path with no parent gives an empty string, and so no context.
        string share = Path.GetDirectoryName(NwsPaths.AuthFolder.TrimEnd(Path.DirectorySeparatorChar)) ?? "";
        return share.Length == 0 ? null : new Context(share, central.TenantId, central.SessionHandle, server);
    };

    /// <summary>サーバへ JSON を POST し、状態コードと本文を返す。https か loopback 以外へは送らない。</summary>
    public static Func<string, string, string, CancellationToken, Task<(int Status, string Body)>> Post { get; set; } = async (server, path, json, ct) =>
    {
        // Plain http is accepted only for loopback hosts. Any other non-https scheme, or an
        // address that cannot be parsed, throws before a request is made.
        if (!Uri.TryCreate(server, UriKind.Absolute, out Uri? target) || (target.Scheme != Uri.UriSchemeHttps && !target.IsLoopback))
        {
            throw new HttpRequestException("送れる住所ではありません");
        }
        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };
        using HttpResponseMessage res = await http.PostAsync(
            server.TrimEnd('/') + "/" + path, new StringContent(json, Encoding.UTF8, "application/json"), ct);
        // A non-success status does not throw here; the code and the body are handed back for the
        // caller to judge. Cancellation through ct, or the 60-second timeout, surfaces as an
        // exception.
        return ((int)res.StatusCode, await res.Content.ReadAsStringAsync(ct));
    };

    /// <summary>取り込みが 1 件以上あったとき、窓が 1 つだけなら主窓の一覧を引き直す。</summary>
    public static Action AfterImported { get; set; } = () =>
    {
        System.Windows.Application? app = System.Windows.Application.Current;
        // Dispatched to the UI thread because imports run on the thread pool. With no running
        // Application, nothing happens.
        app?.Dispatcher.BeginInvoke(() =>
        {
            // The list is refreshed only when the main window is a MainWindow and no other window
            // is open.
            if (app.MainWindow is MainWindow mine && app.Windows.Count == 1)
            {
                mine.RefreshAfterMobileImport();
            }
        }, Array.Empty<object>());
    };

    /// <summary>5 分ごとの取り込み・回収・送り。</summary>
    private static DispatcherTimer? timer;

    /// <summary>送りの実行中フラグ（同時に 2 件走らせない）。</summary>
    private static int sending;

    /// <summary>
    /// Set to 1 while ImportNow runs, so a second caller on another thread returns null rather than
    /// importing twice.
    /// </summary>
    private static int importing;

    /// <summary>端末側の変更を取り込む（同時に 2 件走らせない）。文脈がなければ何もしない。</summary>
    public static MobilePendingImporter.Report? ImportNow(string dataPath)
    {
        Context? context = Current();
        if (context == null)
        {
            return null;
        }
        // Exchange returns the previous value. A 1 means another import is in progress, so this
        // call gives up at once instead of waiting.
        if (Interlocked.Exchange(ref importing, 1) == 1)
        {
            return null;
        }
        try
        {
            // Attachments go into a チャット添付 folder beside the data file. A data path with no
            // directory part falls back to the current directory.
            A03MobileApplyTarget target = new(dataPath, CompanyPeople.Load(), ProgressStepSettings.Default())
            {
                TenantId = context.TenantId,
                AttachmentStore = Path.Combine(Path.GetDirectoryName(dataPath) ?? ".", "チャット添付"),
            };
            MobilePendingImporter.Report report = MobilePendingImporter.Run(context.PlaceRoot, context.TenantId, target, DateTime.UtcNow);
            // Only a report with at least one applied change triggers the UI refresh.
            if (report.Applied > 0)
            {
                AfterImported();
            }
            return report;
        }
        catch (Exception)
        {
            // Any failure returns null, the same result as having no context or an import already
            // running, so callers cannot tell these cases apart.
            return null;
        }
        finally
        {
            // The flag is reset in finally so that a thrown import does not leave it stuck at 1
            // and block every later import.
            Interlocked.Exchange(ref importing, 0);
        }
    }

    /// <summary>
    /// The initial run happens on every call, but the timer is built only once, so later calls keep
    /// the dataPath captured by the first timer.
    /// </summary>
    public static void Start(string dataPath)
    {
        if (Current() == null)
        {
            return;
        }
        // Order matters here: import applies device changes first, catch-up then queues anything
        // missing, and send finally pushes the queue.
        _ = Task.Run(async () =>
        {
            ImportNow(dataPath);
            CatchUp(dataPath);
            await SendNowAsync();
        });
        if (timer != null)
        {
            return;
        }
        // A DispatcherTimer ticks on the dispatcher of the thread that created it. Each tick moves
        // import and catch-up to the pool so the window stays responsive.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        timer.Tick += async (_, _) =>
        {
            await Task.Run(() => { ImportNow(dataPath); CatchUp(dataPath); });
            await SendNowAsync();
        };
        timer.Start();
    }

    /// <summary>送り待ちに漏れた分を置き直し、置いたら送る。失敗しても黙って戻る。</summary>
    public static void CatchUp(string dataPath)
    {
        Context? context = Current();
        if (context == null)
        {
            return;
        }
        try
        {
            // Board data and the shared calendar file are reloaded from disk on each call.
            BoardData board = new ProgressDataService().Load(dataPath);
            List<CalendarEvent> calendar = CalendarLogic.Load(NwsPaths.SharedFile("プロジェクト管理", "カレンダー.json"));
            if (A03MobileCatchUp.Run(context.PlaceRoot, context.TenantId, board, ProgressStepSettings.Default(), calendar,
                CompanyPeople.Load(), DateTime.UtcNow) > 0)
            {
                // Fire and forget. If a send is already running, this call returns null and the
                // new items wait for the next send.
                _ = SendNowAsync();
            }
        }
        catch (Exception) { }
    }

    /// <summary>データが保存された直後に回収を裏で走らせる。文脈がなければ何もしない。</summary>
    public static void AfterProjectSaved(string dataPath)
    {
        if (Current() != null)
        {
            // Catch-up runs on the pool so that saving does not wait for the disk reads and the
            // queueing.
            _ = Task.Run(() => CatchUp(dataPath));
        }
    }

    /// <summary>
    /// Carries the place root, tenant, session handle and server address that every method reads. A
    /// null context means mobile exchange is off.
    /// </summary>
    public sealed record Context(string PlaceRoot, Guid TenantId, string SessionHandle, string ServerUrl);

    public static void AfterChatSaved(
        ProjectData project,
        ProgressStepSettings steps,
        ProjectTaskRef task,
        Guid operationId)
    {
        Context? context = Current();
        if (context == null)
        {
            return;
        }
        // The attachment store sits beside the main data file, in the same folder name ImportNow
        // uses.
        string store = Path.Combine(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".", "チャット添付");
        IReadOnlyList<string> sent = A03MobileSender.EnqueueChat(context.PlaceRoot, context.TenantId, project,
            steps, task, CompanyPeople.Load(), operationId, DateTime.UtcNow, (m, attachment) =>
            {
                // 読めない添付は null を返して送らない。
                try
                {
                    // The identity ties the read to the tenant, project, thread, message,
                    // attachment and sender.
                    ProgressBoard.Application.Chat.ChatAttachmentIdentity identity = new(
                        attachment.TenantId, project.ProjectId, attachment.ThreadId, m.MessageId,
                        attachment.AttachmentId, attachment.SenderUserId);
                    // A TryRead that returns false also yields null. The attachment is then
                    // skipped rather than failing the whole enqueue.
                    return new ProgressBoard.Application.Chat.IsolatedChatAttachmentStore(store)
                               .TryRead(identity, DateTimeOffset.UtcNow, out byte[]? data, out _)
                        ? data : null;
                }
                catch (Exception explanation)
                {
                    _ = explanation;
                    return null;
                }
            });
        // A send starts only when the queue actually received something.
        if (sent.Count > 0)
        {
            _ = SendNowAsync();
        }
    }

    /// <summary>工程を直した直後に送り待ちへ置き、置いたら送る。</summary>
    public static void AfterScheduleSaved(ProjectData project, ProgressStepSettings steps, Guid scheduleId)
    {
        Context? context = Current();
        if (context == null)
        {
            return;
        }
        if (A03MobileSender.EnqueueSchedule(context.PlaceRoot, context.TenantId, project, steps, scheduleId,
            CompanyPeople.Load(), DateTime.UtcNow).Count > 0)
        {
            _ = SendNowAsync();
        }
    }

    public static void AfterCalendarSaved(IReadOnlyList<CalendarEvent> all, Guid scheduleId)
    {
        Context? context = Current();
        // An empty schedule id has no rows to send, so nothing is queued.
        if (context == null || scheduleId == Guid.Empty)
        {
            return;
        }
        // Only the rows of the saved schedule are passed in, so CalendarScheduleOf builds one
        // schedule from them.
        if (A03MobileSender.EnqueueCalendar(context.PlaceRoot, context.TenantId,
            all.Where(x => x.ScheduleId == scheduleId).ToList(), CompanyPeople.Load(), DateTime.UtcNow).Count > 0)
        {
            _ = SendNowAsync();
        }
    }

    /// <summary>送る（同時に 2 件走らせない）。文脈がなければ何もしない。</summary>
    public static async Task<MobileSendQueue.SendReport?> SendNowAsync()
    {
        // The context is captured once, so the whole run uses one server address and one session
        // even if Current changes in the meantime.
        Context? ctx = Current();
        if (ctx == null)
        {
            return null;
        }
        // An overlapping send returns null at once and leaves the work to the send already
        // running.
        if (Interlocked.Exchange(ref sending, 1) == 1)
        {
            return null;
        }
        try
        {
            // 3 分で打ち切る。
            using CancellationTokenSource time = new(TimeSpan.FromMinutes(3));
            // The Post delegate is wrapped to bind ServerUrl, so the queue supplies only the path,
            // the JSON and the token.
            return await MobileSendQueue.SendAllAsync(ctx.PlaceRoot, ctx.TenantId, ctx.SessionHandle,
                (path, json, ct) => Post(ctx.ServerUrl, path, json, ct), time.Token);
        }
        catch (Exception explanation)
        {
            _ = explanation;
            // Failures, including cancellation after three minutes, come back as null.
            return null;
        }
        finally
        {
            // The flag is cleared in finally so that a failed send does not block later ones.
            Interlocked.Exchange(ref sending, 0);
        }
    }
}
