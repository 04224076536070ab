using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.Json;
using LandeRia.Storage;

namespace LandeRia.Wpf;

/// <summary>
/// The central server's session for the signed-in user: tenant, organisation, device, the apps
/// the company may use, and its contract. It travels to apps inside the hand-off as a
/// BrilevioCentralSessionDto.
/// </summary>
public sealed class CentralSessionContext
{
    public string SessionHandle { get; init; } = "";
    public Guid TenantId { get; init; }
    public Guid UserId { get; init; }
    public Guid DeviceId { get; init; }
    public long SessionGeneration { get; init; }
    public long DeviceGeneration { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public bool Revoked { get; init; }
    public string? OrganizationCode { get; init; }
    public string? CompanyName { get; init; }

    /// <summary>App codes (DesktopLoginContract.AppCodeOf) the company may use; empty when the server gave none.</summary>
    public IReadOnlyList<string> AuthorizedAppCodes { get; init; } = [];
    public string? DataFolder { get; init; }
    public string? ContractNotice { get; init; }
    public string? ContractKind { get; init; }
    public DateOnly? ContractEndDate { get; init; }
    public int? ContractDaysLeft { get; init; }
    public string? ProjectManagementSetupSha256 { get; init; }

    /// <summary>Not revoked, not expired, and naming a session, tenant and user.</summary>
    public bool IsUsable(DateTimeOffset now) =>
        !Revoked && SessionHandle.Length > 0 && TenantId != Guid.Empty && UserId != Guid.Empty && now < ExpiresAtUtc;

    /// <summary>The session is usable and the server authorised this app's code.</summary>
    public bool CanLaunch(string appId, DateTimeOffset now) =>
        IsUsable(now) && AuthorizedAppCodes.Contains(DesktopLoginContract.AppCodeOf(appId), StringComparer.Ordinal);

    public static CentralSessionContext FromDto(BrilevioCentralSessionDto dto) => new()
    {
        SessionHandle = dto.SessionHandle ?? "",
        TenantId = Guid.TryParse(dto.TenantId, out var tenant) ? tenant : Guid.Empty,
        UserId = Guid.TryParse(dto.UserId, out var user) ? user : Guid.Empty,
        DeviceId = Guid.TryParse(dto.DeviceId, out var device) ? device : Guid.Empty,
        SessionGeneration = dto.SessionGeneration,
        DeviceGeneration = dto.DeviceGeneration,
        // An expiry that cannot be read counts as already expired.
        ExpiresAtUtc = DateTimeOffset.TryParse(dto.ExpiresAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expires)
            ? expires : DateTimeOffset.MinValue,
        Revoked = dto.Revoked,
        OrganizationCode = dto.OrganizationCode,
        CompanyName = dto.CompanyName,
        AuthorizedAppCodes = dto.AuthorizedAppCodes ?? [],
        DataFolder = dto.DataFolder,
        ContractNotice = dto.ContractNotice,
        ContractKind = dto.ContractKind,
        ContractEndDate = DateOnly.TryParseExact(dto.ContractEndDate, "yyyy-MM-dd", out var end) ? end : null,
        ContractDaysLeft = dto.ContractDaysLeft,
        ProjectManagementSetupSha256 = dto.ProjectManagementSetupSha256,
    };

    public BrilevioCentralSessionDto ToDto() => new()
    {
        SessionHandle = SessionHandle,
        TenantId = TenantId.ToString("D"),
        UserId = UserId.ToString("D"),
        DeviceId = DeviceId.ToString("D"),
        SessionGeneration = SessionGeneration,
        DeviceGeneration = DeviceGeneration,
        ExpiresAtUtc = ExpiresAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        Revoked = Revoked,
        OrganizationCode = OrganizationCode,
        CompanyName = CompanyName,
        AuthorizedAppCodes = [.. AuthorizedAppCodes],
        DataFolder = DataFolder,
        ContractNotice = ContractNotice,
        ContractKind = ContractKind,
        ContractEndDate = ContractEndDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ContractDaysLeft = ContractDaysLeft,
        ProjectManagementSetupSha256 = ProjectManagementSetupSha256,
    };

    /// <summary>The DTO's own keys (its DataMember names), as the hand-off carries them.</summary>
    public string ToJson()
    {
        using var stream = new MemoryStream();
        new DataContractJsonSerializer(typeof(BrilevioCentralSessionDto)).WriteObject(stream, ToDto());
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static CentralSessionContext FromJson(string json)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        var dto = new DataContractJsonSerializer(typeof(BrilevioCentralSessionDto)).ReadObject(stream) as BrilevioCentralSessionDto
            ?? throw new InvalidDataException("central session");
        return FromDto(dto);
    }
}

/// <summary>App ids of the desktop apps and the codes the central server authorises them by.</summary>
public static class DesktopLoginContract
{
    /// <summary>"brilevio.progressboard" → "project-management", "brilevio.partnerboard" → "partner-management";
    /// other ids lose their "brilevio." prefix ("brilevio.customer-mail-ai" → "customer-mail-ai").</summary>
    public static string AppCodeOf(string appId)
    {
        var name = appId.StartsWith("brilevio.", StringComparison.Ordinal) ? appId["brilevio.".Length..] : appId;
        return name switch
        {
            "progressboard" => "project-management",
            "partnerboard" => "partner-management",
            _ => name,
        };
    }
}

/// <summary>
/// Asks the central sign-in service for the signed-in user's central session
/// (POST {server}/api/v3/desktop/sign-in). The request names the user and the device, the codes
/// (DesktopLoginContract.AppCodeOf) of the desktop apps the session is asked for — the codes the
/// answer's AuthorizedAppCodes are given in — and the desktop's version.
/// </summary>
public static class CentralSignIn
{
    public const string Path = "api/v3/desktop/sign-in";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Null when the server refuses; network errors are thrown to the caller.</summary>
    public static async Task<CentralSessionContext?> SignInAsync(HttpClient http, string serverUrl, StoredUser user,
        string deviceName, CancellationToken cancellationToken, IEnumerable<string>? appIds = null, string? appVersion = null)
    {
        using var response = await http.PostAsJsonAsync(serverUrl.TrimEnd('/') + "/" + Path,
            new
            {
                user.UserName, user.DisplayName, DeviceName = deviceName,
                AppCodes = (appIds ?? []).Select(DesktopLoginContract.AppCodeOf).Distinct().ToArray(), AppVersion = appVersion,
            }, Json, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        var dto = await response.Content.ReadFromJsonAsync<BrilevioCentralSessionDto>(Json, cancellationToken).ConfigureAwait(false);
        return dto is null ? null : CentralSessionContext.FromDto(dto);
    }
}
