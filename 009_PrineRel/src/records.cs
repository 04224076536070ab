/*
 * Holds small records for peer-test bookkeeping, a mail preview whose fingerprint is fixed when it
 * is created, and address checks against a partner directory. Create hashes every field of the
 * preview. PartnerMailMatch reads the preview's recipient fields through AllRecipients and decides
 * whether each parsed address belongs to a contact of the named partner. Every address comparison
 * goes through SameAddress, which parses both sides with MailAddress and ignores case.
 */
namespace PrineRel;

/// <summary>テスト相手の確認待ち。相手のアドレスと、自分で登録したかだけを持つ。</summary>
public sealed record PeerTestStatus(string PeerEmail, bool RegisteredBySelf);

/// <summary>テスト相手を自分の招待で登録するときに積む依頼。</summary>
public sealed record PeerTestRegistration(string EmployeeId, string SelfEmail, string PeerEmail, string RegisteredAtUtc);

/// <summary>作成中の 1 通。画面の宛先・本文と、送る直前に作ったものの指紋を持つ。
/// 送る直前に作り直してはならない。送る本文は指紋付きの下書きと byte 同じでなければならない。</summary>
public sealed record OutboundMailPreview(string To, string Cc, string Bcc, string Subject, string Body, string Fingerprint, int AttachmentCount)
{
    public static OutboundMailPreview Create(string to, string cc, string bcc, string subject, string body, int attachmentCount = 0)
    {
        // A negative count is rejected before hashing, so it never becomes part of a fingerprint.
        if (attachmentCount < 0)
            throw new InvalidDataException("添付の数を確認できません。");
        // Each part is prefixed with its length, so text cannot move between fields without
        // changing the material. For example, to "ab" and cc "" start as 2:ab, a newline, then 0:.
        var material = string.Join("\n", new[] { to, cc, bcc, subject, body, attachmentCount.ToString() }
            .Select(x => $"{x.Length}:{x}"));
        // This is the SHA-256 of the UTF-8 material, written as 64 uppercase hex characters.
        var fp = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)));
        return new OutboundMailPreview(to, cc, bcc, subject, body, fp, attachmentCount);
    }

    /// <summary>
    /// Yields whole field strings, each of which may hold several addresses, and skips blank
    /// fields.
    /// </summary>
    public IEnumerable<string> AllRecipients()
    {
        if (!string.IsNullOrWhiteSpace(To)) yield return To;
        if (!string.IsNullOrWhiteSpace(Cc)) yield return Cc;
        if (!string.IsNullOrWhiteSpace(Bcc)) yield return Bcc;
    }
}

/// <summary>画面の宛先が a09directory の連絡先に載っているかを見る照合のうち、機械の中で片付くものだけを置く。</summary>
public static class PartnerMailMatch
{
    /// <summary>画面の宛先 (To / Cc / Bcc) がすべて a09directory の連絡先に載っているか。</summary>
    public static bool AllRegistered(OutboundMailPreview preview, A09PartnerDirectory.Result directory, string partnerId)
    {
        // An unknown partner id leaves no allowed contacts, so the check fails.
        var partner = directory.Partners.SingleOrDefault(x => x.PartnerId == partnerId);
        if (partner is null) return false;
        var allowed = partner.Branches.SelectMany(x => x.Contacts)
            .Where(x => !string.IsNullOrWhiteSpace(x.Email)).Select(x => x.Email).ToArray();
        var now = new System.Net.Mail.MailAddressCollection();
        // Semicolons become commas because the collection splits lists on commas, and any
        // unparseable address fails the whole check.
        try { foreach (var r in preview.AllRecipients()) now.Add(r.Replace(';', ',')); }
        catch (FormatException) { return false; }
        // A preview with no recipients counts as not registered, and otherwise every parsed
        // address must match some contact email.
        return now.Count > 0 && now.Cast<System.Net.Mail.MailAddress>().All(x => allowed.Any(email => SameAddress(x.Address, email)));
    }

    /// <summary>送ろうとしている宛先 sender が、a09directory に登録された宛先 registered と
    /// 同じアドレスにあたるかを判定する。大文字小文字だけの違いは同じ宛先として扱い、
    /// 表示名の付いた記法 (「名前 &lt;a@b&gt;」) も外して比べる。</summary>
    public static bool SameAddress(string sender, string registered)
    {
        try
        {
            var a = new System.Net.Mail.MailAddress(sender).Address;
            var r = new System.Net.Mail.MailAddress(registered).Address;
            return string.Equals(a, r, StringComparison.OrdinalIgnoreCase);
        }
        catch (FormatException)
        {
            // An address that fails to parse on either side never matches.
            return false;
        }
    }

    /// <summary>受信者の記法を組み立てる fields (To / Cc / Bcc) のどれかが、registered に
    /// あたるアドレスを含むかを判定する。一つでも含めば true。</summary>
    public static bool ContainsRecipient(string registered, params string[] fields)
    {
        var recipients = new System.Net.Mail.MailAddressCollection();
        try
        {
            // Blank fields are skipped, and a format error in any field makes the result false
            // even when another field would match.
            foreach (var f in fields.Where(x => !string.IsNullOrWhiteSpace(x))) recipients.Add(f.Replace(';', ','));
        }
        catch (FormatException)
        {
            return false;
        }
        return recipients.Cast<System.Net.Mail.MailAddress>().Any(x => SameAddress(x.Address, registered));
    }
}
