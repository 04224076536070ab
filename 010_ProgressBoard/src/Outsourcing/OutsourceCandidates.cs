/*
 * Builds the list of outsourcing companies and their contact people from a partner master, and
 * checks a requested set of registrations against such a list. From keeps only in-use supplier
 * partners and in-use branches and contacts. It trims IDs and keeps entries without an ID, marked
 * not selectable with a reason text. ValidateSelection takes a freshly built list and the wanted
 * registrations, and stops at the first one that does not resolve to one selectable company and
 * person with matching names and mail.
 */
namespace ProgressBoard.Outsourcing;

/// <summary>
/// 外注リストに出す、取引先と人の候補。
/// 番号の無い取引先・人は選べないものとし、理由を出す（黙って使わない）。
/// </summary>
public static class OutsourceCandidates
{
    public const string NoPartnerIdText = "取引先の番号がありません（取引先の台帳で直してください）";
    public const string NoPersonIdText = "人の番号がありません（取引先の台帳で直してください）";
    public const string NoSupplierText = "「外注」の印が付いた取引先がありません。取引先マスターで付けてください。";

    /// <summary>
    /// 登録したい外注が、最新の候補でも選べて、会社名・人の名前・メールが
    /// 一致する時だけ通す。
    /// </summary>
    public static bool ValidateSelection(
        IReadOnlyList<Company> latest,
        IReadOnlyList<OutsourceRegistration> wanted,
        out string reason)
    {
        foreach (var registration in wanted)
        {
            // Requiring exactly one match rejects a missing or unselectable partner, and also a
            // PartnerId that appears on more than one selectable company.
            var companies = latest.Where(x => x.PartnerId == registration.PartnerId && x.Selectable).ToArray();
            if (companies.Length != 1)
            {
                reason = "取引先の外注登録が変更・停止されています。取引先マスターを確認して画面を開き直してください。";
                return false;
            }

            var people = companies[0].People.Where(x => x.PersonId == registration.PersonId && x.Selectable).ToArray();
            if (people.Length != 1)
            {
                reason = "外注の人の登録が変更・停止されています。取引先マスターを確認して画面を開き直してください。";
                return false;
            }

            // The comparison is exact and case-sensitive, so any change to the stored names or
            // mail fails the check, even one only in spacing. An empty wanted list skips the loop
            // and returns true with an empty reason.
            if (companies[0].Name != registration.PartnerName ||
                people[0].Name != registration.PersonName ||
                people[0].Mail != registration.Mail)
            {
                reason = "外注の会社・人の情報が更新されました。画面を開き直して内容を確認してください。";
                return false;
            }
        }

        reason = "";
        return true;
    }

    public sealed record Company(
        string PartnerId,
        string Name,
        bool Selectable,
        string Reason,
        IReadOnlyList<Person> People);

    public sealed record Person(
        string PersonId,
        string Name,
        string Branch,
        string Mail,
        bool Selectable,
        string Reason);

    public static IReadOnlyList<Company> From(PartnerMaster master)
    {
        var companies = new List<Company>();
        foreach (var partner in master.Items.Where(x => x.InUse && x.IsSupplier))
        {
            var people = new List<Person>();
            foreach (var branch in partner.Branches.Where(x => x.InUse))
            {
                foreach (var contact in branch.Contacts.Where(x => x.InUse))
                {
                    // A contact without an ID is still added, with Selectable false and a reason,
                    // so it can be shown but not chosen. The company is likewise added even when
                    // its own ID is missing.
                    var has = !string.IsNullOrWhiteSpace(contact.Id);
                    people.Add(new Person(
                        (contact.Id ?? "").Trim(),
                        contact.DisplayName,
                        branch.Name,
                        contact.Mail ?? "",
                        has,
                        has ? "" : NoPersonIdText));
                }
            }

            var hasPartnerId = !string.IsNullOrWhiteSpace(partner.Id);
            // A blank ShortName falls back to the full Name.
            var name = string.IsNullOrWhiteSpace(partner.ShortName) ? partner.Name : partner.ShortName;
            companies.Add(new Company(
                (partner.Id ?? "").Trim(),
                name,
                hasPartnerId,
                hasPartnerId ? "" : NoPartnerIdText,
                people));
        }

        return companies;
    }
}
