/*
 * Checks customer-support identities and defines the mutable envelope and versioned outbox
 * document that hold support items. An identity is valid only when its customer number passes
 * CustomerNumberRules and both GUIDs are non-empty.
 */
using System.Text.RegularExpressions;

namespace ProgressBoard.Application.Kaishitsu;

public sealed record CustomerSupportIdentity(string CustomerNumber, Guid TenantId, Guid UserId)
{
    public bool IsValid => CustomerNumberRules.IsValid(CustomerNumber) && TenantId != Guid.Empty && UserId != Guid.Empty;
}
public static partial class CustomerNumberRules
{
    [GeneratedRegex("^NWS-[A-HJ-NP-Z2-9]{5}$", RegexOptions.CultureInvariant)]
    private static partial Regex GeneralPattern();

    public static bool IsValid(string? value)
    {
        // Null becomes empty and surrounding whitespace is dropped before both checks.
        var v = (value ?? "").Trim();
        if (GeneralPattern().IsMatch(v)) return true;
        // Numeric form: "NWS-00042" fails the pattern because 0 is excluded, then parses to 42 and
        // passes; "NWS-00401" gives 401 and fails.
        if (!v.StartsWith("NWS-", StringComparison.Ordinal) || v.Length != 9) return false;
        return int.TryParse(v.AsSpan(4), out var n) && n is >= 1 and <= 400;
    }
}
public sealed class CustomerSupportEnvelope
{
    public string ReceiptId { get; set; }="";
    public string OperationId { get; set; }="";
    public string CustomerNumber { get; set; }="";
    public string TenantReference { get; set; }="";
    public string UserReference { get; set; }="";
    public string ProductKey { get; set; }="";
    public string ScreenId { get; set; }="";
    public string ScreenTitle { get; set; }="";
    public string ReceptionType { get; set; }="";
    public string Body { get; set; }="";
    public string CreatedAt { get; set; }="";
    public string State { get; set; }="PendingCustomerSupportAi";
}
public sealed class CustomerSupportOutboxDocument
{
    public int SchemaVersion { get; set; }=1;
    public List<CustomerSupportEnvelope> Items { get; set; }=[];
}
