/*
 * Decides whether one employee's Google email may be set, changed or cleared, and returns the
 * resulting list without modifying the input.
 */
using System.Net.Mail;

namespace ProgressBoard.Application.NotebookLm;

/// <summary>社員アカウントと、関係先Drive閲覧権限を追加するGoogleメールの紐づけ台帳。</summary>
public static class EmployeeGoogleEmailPolicy
{
    public sealed record Entry(Guid UserId, string Email);

    public static bool TrySet(
        IReadOnlyCollection<Entry> existing,
        Guid targetUserId,
        Guid actorUserId,
        bool actorEnabled,
        bool actorIsAdmin,
        string? requestedEmail,
        out IReadOnlyList<Entry> result,
        out string reason)
    {
        // The output starts as a copy of the input, so every refusal hands back the list
        // unchanged.
        result = existing.ToList();
        reason = "";
        // Only an enabled actor may proceed, and only on their own entry unless they are an admin;
        // an empty id on either side is refused.
        if (targetUserId == Guid.Empty || actorUserId == Guid.Empty || !actorEnabled
            || (targetUserId != actorUserId && !actorIsAdmin))
        {
            reason = "Googleメールを登録できるのは本人か会社の管理者だけです。";
            return false;
        }

        // An email that is blank after trimming means the target's entry is removed.
        var email = (requestedEmail ?? "").Trim();
        if (email.Length > 0 && !IsAddress(email))
        {
            reason = "Googleアカウントのメールアドレスを入力してください。";
            return false;
        }

        // Emails are compared ignoring case, and the target's own entry is excluded, so saving the
        // same address again succeeds.
        if (email.Length > 0 && existing.Any(x => x.UserId != targetUserId
            && string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase)))
        {
            reason = "このGoogleメールは別の社員に登録済みです。社員ごとのアカウントを登録してください。";
            return false;
        }

        // The target's old entry is dropped first, which keeps at most one entry per user.
        result = existing.Where(x => x.UserId != targetUserId).ToList();
        if (email.Length > 0) result = result.Append(new Entry(targetUserId, email)).ToList();
        return true;
    }

    private static bool IsAddress(string value)
    {
        // Lengths over 254, whitespace and angle brackets are refused first. The parsed address
        // must then equal the input, which rejects display-name forms, and the host needs a dot,
        // so user@localhost fails.
        if (value.Length > 254 || value.Any(char.IsWhiteSpace) || value.Contains('<') || value.Contains('>')) return false;
        try
        {
            var address = new MailAddress(value);
            return string.Equals(address.Address, value, StringComparison.OrdinalIgnoreCase)
                && address.Host.Contains('.', StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
