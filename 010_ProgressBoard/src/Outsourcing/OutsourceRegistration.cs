/*
 * Holds one registration that links an outsourcing partner to a person with mail and who added it;
 * Display joins names and ids for showing, and JsonIgnore keeps it unsaved.
 */
using System.Text.Json.Serialization;

namespace ProgressBoard.Outsourcing;

public sealed class OutsourceRegistration
{
    public Guid RegistrationId { get; set; } = Guid.NewGuid();
    public string PartnerId { get; set; } = "";
    public string PersonId { get; set; } = "";
    public string PartnerName { get; set; } = "";
    public string PersonName { get; set; } = "";
    public string Mail { get; set; } = "";
    public string AddedAt { get; set; } = "";
    public int AddedBy { get; set; }
    [JsonIgnore] public string Display => $"{PartnerName}［{PartnerId}］／{PersonName}［{PersonId}］";
}
