/*
 * Runs as a hosted background loop that, once switched on by an environment variable, sends a test
 * announcement mail once per day to each configured recipient after a configured local time. Each
 * minute past that time it checks sender configuration and a health endpoint, then mails every
 * recipient lacking a "sent" record for today. Every outcome is appended to a JSON journal, which
 * also prevents repeat sends.
 */
using System.Text.Json;
using System.Net;
using System.Net.Mail;

namespace PrineRel;

public sealed class MorningTestMailer(
    IHttpClientFactory clients,
    MorningTestJournal journal,
    ILogger<MorningTestMailer> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Only the exact value "1" enables the loop; otherwise the method returns and the service
        // does nothing more for the process lifetime.
        if (!string.Equals(Environment.GetEnvironmentVariable("BRILEVIO_MORNING_TEST_ENABLED"), "1", StringComparison.Ordinal))
        {
            log.LogInformation("Morning test mailer is disabled.");
            return;
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var now = DateTime.Now;
                // Re-read on every pass; a missing or unparsable value falls back to 09:00, so
                // "07:30" would start sending from 07:30 local time.
                var at = TimeOnly.TryParse(Environment.GetEnvironmentVariable("BRILEVIO_MORNING_TEST_AT"), out var parsed) ? parsed : new TimeOnly(9, 0);
                // After the time, delivery is attempted every minute until midnight, so the
                // journal check decides who still needs mail.
                if (TimeOnly.FromDateTime(now) >= at)
                    await DeliverOnceAsync(now.Date, stoppingToken);
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception ex)
            {
                log.LogError(ex, "Morning test mailer loop failed.");
                // If shutdown cancels this delay, the exception leaves the method and ends the
                // service.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }
    }

    private async Task DeliverOnceAsync(DateTime date, CancellationToken cancel)
    {
        if (!journal.SendingAllowed)
        {
            // Skip and failure records here and below carry no dedup, so one is added on every
            // pass after the start time.
            await WriteAsync(date, "configuration", "skipped", "試験の形では外へ送りません。");
            return;
        }
        var recipients = Environment.GetEnvironmentVariable("BRILEVIO_MORNING_TEST_RECIPIENTS") ?? "";
        var password = Environment.GetEnvironmentVariable("BRILEVIO_SMTP_PASSWORD") ?? "";
        var attachmentPaths = Environment.GetEnvironmentVariable("BRILEVIO_MORNING_TEST_ATTACHMENTS") ?? "";
        // Attachments are optional, but recipients and a password are both required.
        if (string.IsNullOrWhiteSpace(recipients) || string.IsNullOrWhiteSpace(password))
        {
            await WriteAsync(date, "configuration", "failed", "SMTP資格情報または宛先が未設定です。");
            return;
        }
        try
        {
            // A non-success status or any exception stops delivery to all recipients for this
            // pass.
            using var health = await clients.CreateClient("brilevio-server").GetAsync("/health", cancel);
            if (!health.IsSuccessStatusCode) { await WriteAsync(date, "seven", "failed", "AIのヘルス確認に失敗しました。"); return; }
        }
        catch (Exception) { await WriteAsync(date, "seven", "failed", "AIへ接続できません。"); return; }
        // Recipients are comma separated, trimmed, with blanks dropped.
        foreach (var recipient in recipients.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only a "sent" record counts, so failed recipients are retried on the next pass.
            if (await AlreadySentAsync(date, recipient)) continue;
            try
            {
                using var message = new MailMessage("ai-mailer@mail.example", recipient)
                {
                    Subject = "【TEST】BRILEVIO AIメール・PC診断ツールのご案内",
                    Body = """
                    はじめまして。
                    株式会社サンプル AI部の担当者です。

                    BRILEVIO AIメールのTESTとしてご案内をお送りします。
                    ご不明点やご利用中の問題は、アプリ画面の「改善」からお知らせください。

                    よろしくお願いいたします。
                    """
                };
                // Paths are semicolon separated; one missing file fails this recipient's whole
                // message.
                foreach (var attachment in attachmentPaths.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (!File.Exists(attachment)) throw new FileNotFoundException("TEST添付ファイルが見つかりません。", attachment);
                    message.Attachments.Add(new Attachment(attachment));
                }
                // A new client is built per recipient, using port 587 with SSL.
                using var smtp = new SmtpClient(Environment.GetEnvironmentVariable("BRILEVIO_SMTP_HOST") ?? "smtp.gmoserver.jp", 587)
                {
                    EnableSsl = true,
                    Credentials = new NetworkCredential("ai-mailer@mail.example", password)
                };
                await smtp.SendMailAsync(message, cancel);
                await WriteAsync(date, recipient, "sent", "");
            }
            catch (Exception ex)
            {
                await WriteAsync(date, recipient, "failed", ex.Message);
            }
        }
    }

    private string JournalPath => journal.Path;

    /// <summary>
    /// Reads the whole journal for each recipient and matches the date as yyyy-MM-dd text.
    /// </summary>
    private async Task<bool> AlreadySentAsync(DateTime date, string recipient)
    {
        if (!File.Exists(JournalPath)) return false;
        var records = JsonSerializer.Deserialize<List<MorningMailRecord>>(await File.ReadAllTextAsync(JournalPath)) ?? [];
        return records.Any(x => x.Date == date.ToString("yyyy-MM-dd") && x.Recipient == recipient && x.Result == "sent");
    }

    private async Task WriteAsync(DateTime date, string recipient, string result, string reason)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
        var records = File.Exists(JournalPath)
            ? JsonSerializer.Deserialize<List<MorningMailRecord>>(await File.ReadAllTextAsync(JournalPath)) ?? []
            : [];
        records.Add(new(date.ToString("yyyy-MM-dd"), recipient, result, reason, DateTimeOffset.Now.ToString("O")));
        // Writing to a temporary file and then replacing the journal keeps readers from seeing a
        // half-written file.
        var tmp = JournalPath + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(records, Json));
        File.Move(tmp, JournalPath, true);
    }
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}

/// <summary>
/// One journal entry; RecordedAt holds a round-trip "O" timestamp.
/// </summary>
public sealed record MorningMailRecord(
    string Date,
    string Recipient,
    string Result,
    string Reason,
    string RecordedAt);
