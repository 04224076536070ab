/*
 * Helpers that read addresses from Outlook mail items through late-bound COM, start Outlook, and
 * wrap COM failures. Every COM object fetched along the way is passed to Release in a finally
 * block, so references are freed even when a property read throws.
 */
using System.Net.Mail;
using System.Runtime.InteropServices;

namespace PrineRel;

public sealed partial class OutlookComMailAdapter : IMailAdapter
{
    private static string FirstRecipient(dynamic mail)
    {
        dynamic? recipients = null;
        dynamic? recipient = null;
        try
        {
            recipients = mail.Recipients;
            // An item with no recipients yields an empty string. COM collections are 1-based, so
            // Item(1) is the first recipient.
            if (recipients.Count < 1) return "";
            recipient = recipients.Item(1);
            return Convert.ToString(recipient.Address) ?? "";
        }
        finally
        {
            Release(recipient);
            Release(recipients);
        }
    }

    /// <summary>
    /// The sender's SMTP address. An Exchange sender ("EX") holds a directory path in
    /// SenderEmailAddress, so its address is read from the Exchange user instead.
    /// </summary>
    private static string SenderAddress(dynamic mail)
    {
        if (string.Equals(Convert.ToString(mail.SenderEmailType), "EX", StringComparison.OrdinalIgnoreCase))
        {
            dynamic? sender = null;
            dynamic? user = null;
            try
            {
                sender = mail.Sender;
                user = sender?.GetExchangeUser();
                // If the Exchange lookup gives null or blank, control falls through to
                // SenderEmailAddress below.
                string? smtp = user is null ? null : Convert.ToString(user.PrimarySmtpAddress);
                if (!string.IsNullOrWhiteSpace(smtp)) return smtp;
            }
            finally
            {
                Release(user);
                Release(sender);
            }
        }
        return Convert.ToString(mail.SenderEmailAddress) ?? "";
    }

    private static object CreateOutlook()
    {
        // An environment variable can override the ProgID. Otherwise it defaults to
        // Outlook.Application.
        var progId = Environment.GetEnvironmentVariable("BRILEVIO_OUTLOOK_PROGID") ?? "Outlook.Application";
        var type = Type.GetTypeFromProgID(progId) ??
                   throw new InvalidOperationException("このPCでOutlookを起動できません。");
        return Activator.CreateInstance(type) ?? throw new InvalidOperationException("Outlookを起動できません。");
    }

    /// <summary>
    /// The COMException is kept as the inner exception so the cause stays available.
    /// </summary>
    private static InvalidOperationException Unavailable(COMException error)
        => new("このPCのOutlookへ接続できません。Outlookを起動してから再試行してください。", error);

    private static void Release(object? value)
    {
        // Null and non-COM values are ignored. FinalReleaseComObject drops every runtime reference
        // at once, so the object must not be used afterward.
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }
}
