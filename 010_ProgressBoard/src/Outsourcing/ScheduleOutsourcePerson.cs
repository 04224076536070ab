/*
 * Holds one outsourcing recipient saved on a schedule entry, with its mail send state, in a form
 * serialized by System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace ProgressBoard.Outsourcing;

public sealed class ScheduleOutsourcePerson
{
    /// <summary>予定に保存した外注登録の ID。</summary>
    public Guid RegistrationId { get; set; }

    /// <summary>
    /// PartnerId and PersonId together identify the recipient within an entry, and Recheck and
    /// OperationIdFor both rely on this pair.
    /// </summary>
    public string PartnerId { get; set; } = "";
    public string PersonId { get; set; } = "";
    public string PartnerName { get; set; } = "";
    public string PersonName { get; set; } = "";
    public string Mail { get; set; } = "";

    /// <summary>
    /// 未送信 / 送信中 / 送信済み / 送信失敗 / 変更あり・未送信。
    /// </summary>
    public string MailStatus { get; set; } = OutsourceMail.NotSent;

    public string LastSentAt { get; set; } = "";
    public string LastError { get; set; } = "";

    /// <summary>
    /// 送信済みにした時の予定の改版番号。これと現在の改版が違えば
    /// 「変更あり・未送信」として扱う。
    /// </summary>
    public int SentRevision { get; set; } = -1;

    /// <summary>送信に記録した操作 ID。</summary>
    public string OperationId { get; set; } = "";

    /// <summary>取引先と人を見分けるキー。</summary>
    [JsonIgnore]
    public string Key => "Outsource:" + PartnerId + "/" + PersonId;

    /// <summary>
    /// Display and Key are marked JsonIgnore, so they are rebuilt from the IDs and names and are
    /// never stored.
    /// </summary>
    [JsonIgnore]
    public string Display => PartnerName + "／" + PersonName;
}
