/*
 * Builds and checks delivery details for an external order: a trimmed destination, a schedule
 * fixed to Japan time at +09:00, a map search link and a SHA-256 fingerprint over all of them.
 * TryCreate derives every field from raw input, and IsValid recomputes the link and fingerprint so
 * that a changed field fails.
 */
namespace ProgressBoard.Application.ExternalOrder;

public sealed record ExternalOrderDeliveryDetails(
    string Destination,
    DateTimeOffset ScheduledAt,
    string TimeZoneId,
    string GoogleMapsUrl,
    string Fingerprint)
{
    public const string JapanTimeZone = "Asia/Tokyo";
    public const string InputFormat = "yyyy/MM/dd HH:mm";

    public static bool TryCreate(string destination, string scheduledAtInput, out ExternalOrderDeliveryDetails? details)
    {
        details = null;
        var dest = destination?.Trim() ?? string.Empty;
        // Null becomes empty after trimming, so null, blank, over-300-character or
        // control-character destinations are all rejected.
        if (dest.Length is < 1 or > 300 || dest.Any(char.IsControl))
        {
            return false;
        }
        if (!DateTime.TryParseExact(scheduledAtInput?.Trim(), InputFormat, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var local))
        {
            return false;
        }
        // The input is read as wall-clock Japan time, so "09:30" becomes 09:30+09:00, which is
        // 00:30 UTC.
        var scheduled = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeSpan.FromHours(9));
        var url = "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(dest);
        var fingerprint = FingerprintFor(dest, scheduled, JapanTimeZone, url);
        details = new ExternalOrderDeliveryDetails(dest, scheduled, JapanTimeZone, url, fingerprint);
        return true;
    }

    public static bool IsValid(ExternalOrderDeliveryDetails? value)
    {
        if (value is null ||
            value.Destination != value.Destination.Trim() ||
            value.Destination.Length is < 1 or > 300 ||
            value.Destination.Any(char.IsControl) ||
            value.TimeZoneId != JapanTimeZone ||
            value.ScheduledAt.Offset != TimeSpan.FromHours(9))
        {
            return false;
        }
        var expectedUrl = "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(value.Destination);
        // Both values must equal fresh recomputations, so editing any field without recomputing
        // them makes validation fail.
        return value.GoogleMapsUrl == expectedUrl && value.Fingerprint == FingerprintFor(value.Destination, value.ScheduledAt, value.TimeZoneId, value.GoogleMapsUrl);
    }

    /// <summary>
    /// Hashes a JSON object with a fixed domain label and the UTC instant, so the same instant
    /// gives the same hex digest whatever offset it carries.
    /// </summary>
    private static string FingerprintFor(string destination, DateTimeOffset scheduledAt, string timeZoneId, string mapUrl)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                domain = "brilevio/external-order-delivery-details/v1",
                destination,
                scheduledAt = scheduledAt.ToUniversalTime(),
                timeZoneId,
                mapUrl,
            })));
}
