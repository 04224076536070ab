/*
 * Binds an outgoing Outlook mail to the account whose SMTP address matches the expected mailbox,
 * and stops the send with an exception when none matches. It also reads mail activities, turning
 * COM failures into the adapter's unavailability error.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PrineRel;

[SupportedOSPlatform("windows")]
public sealed partial class OutlookComMailAdapter : IMailAdapter
{
    private void BindSenderAccount(dynamic mail, dynamic session)
    {
        // With no expected address, the mail keeps Outlook's default sending account.
        if (string.IsNullOrWhiteSpace(expectedMailboxAddress)) return;
        dynamic accounts = session.Accounts;
        try
        {
            // Outlook COM collections normally use one-based indexes.
            for (var index = 1; index <= Convert.ToInt32(accounts.Count); index++)
            {
                dynamic account = accounts.Item(index);
                var smtpAddress = Convert.ToString(account.SmtpAddress);
                if (!string.IsNullOrWhiteSpace(smtpAddress) &&
                    PartnerMailMatch.SameAddress(smtpAddress, expectedMailboxAddress))
                {
                    mail.SendUsingAccount = account;
                    // The address is read back after assignment, so a match only counts if Outlook
                    // actually kept the account.
                    var boundAddress = Convert.ToString(mail.SendUsingAccount.SmtpAddress);
                    if (!string.IsNullOrWhiteSpace(boundAddress) &&
                        PartnerMailMatch.SameAddress(boundAddress, expectedMailboxAddress))
                    {
                        return;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            throw new InvalidOperationException("本人のOutlook送信元を確認できません。送信を止めました。", ex);
        }
        finally
        {
            // Runs on every exit, including the successful return inside the loop.
            Release(accounts);
        }
        // Reached when no account matched, or a matching account did not stick on the mail.
        throw new InvalidOperationException("共通ログインの本人メールと一致するOutlook送信元を確認できません。送信を止めました。");
    }
    public IReadOnlyList<MailActivity> ReadActivities(IReadOnlyCollection<string> emailAddresses, DateTimeOffset sinceUtc)
    {
        EnsureAvailable();
        // Only COMException is wrapped; other exceptions from the core read propagate unchanged.
        try { return ReadActivitiesCore(emailAddresses, sinceUtc); }
        catch (COMException exception) { throw Unavailable(exception); }
    }
}
