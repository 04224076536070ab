/*
 * Runs a background loop that, every five seconds, reads the current settings and asks the case
 * store which cases are due for an auto reply. Each due case is drafted under a fixed screen id,
 * its draft is stored, and then it is sent. A failure in one case is recorded against that case
 * and logged, and the loop moves on to the next. Errors for the whole cycle are logged and the
 * loop keeps running until the stopping token is cancelled.
 */
using Microsoft.Extensions.Logging;

namespace PrineRel;

public sealed class AutoReplyWorker : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly CaseStore cases;
    private readonly AutoReplySettingsStore settings;
    private readonly SevenDraftService seven;
    private readonly ReplyDeliveryService delivery;
    private readonly Microsoft.Extensions.Logging.ILogger<AutoReplyWorker> log;

    public AutoReplyWorker(CaseStore cases, AutoReplySettingsStore settings,
        SevenDraftService seven, ReplyDeliveryService delivery, Microsoft.Extensions.Logging.ILogger<AutoReplyWorker> log)
    {
        this.cases = cases; this.settings = settings; this.seven = seven; this.delivery = delivery; this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Settings are read again on every cycle, so a changed delay or switch applies
                // from the next pass without a restart.
                AutoReplySettings current = settings.Get();
                foreach (MailCase due in cases.AutoReplyDue(now, current))
                {
                    try
                    {
                        ServerDraftReply drafted = await seven.CreateAsync(due, "SCR-A10-001", stoppingToken);
                        // A failed draft is recorded with its reason, and nothing is stored or
                        // sent for that case.
                        if (!drafted.Ok) { cases.RecordAutoReplyFailure(due.CaseId, drafted.Reason); continue; }
                        cases.Draft(due.CaseId, drafted.Text, null);
                        delivery.Send(due.CaseId, null);
                    }
                    catch (Exception exception)
                    {
                        // This catch also takes cancellation raised inside drafting or sending, so
                        // that case is recorded as failed with the exception message.
                        cases.RecordAutoReplyFailure(due.CaseId, exception.Message);
                        log.LogError(exception, "Auto reply failed for {CaseId}.", due.CaseId);
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception exception) { log.LogError(exception, "Auto reply cycle failed."); }
            // The delay watches the token as well, so on shutdown it throws outside the try and
            // ends ExecuteAsync.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }
}
