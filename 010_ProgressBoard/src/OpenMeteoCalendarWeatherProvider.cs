/*
 * Fetches a seven-day daily forecast for one of a fixed set of named regions from Open-Meteo and
 * formats it as a one-line summary plus per-date text for calendar cells. All the work happens in
 * GetAsync, which turns any failure into a result with Available false and a message rather than
 * throwing.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace ProgressBoard;

public sealed record CalendarWeatherResult(bool Available, string Text, string Error)
{
    public IReadOnlyDictionary<DateOnly, string> Daily { get; init; } = new Dictionary<DateOnly, string>();
}

// Open-Meteo の無料予報 API だけを呼びます。分析用送信、広告、写真集計、永続保存は行いません。
public sealed class OpenMeteoCalendarWeatherProvider(HttpClient? client = null) : ICalendarWeatherProvider
{
    /// <summary>
    /// An injected client keeps its own timeout; only the client created here gets eight seconds.
    /// </summary>
    private readonly HttpClient http = client ?? new() { Timeout = TimeSpan.FromSeconds(8) };

    // Open-Meteo へ渡せる固定の主要地点です。
    private static readonly IReadOnlyDictionary<string, (double Latitude, double Longitude)> Regions = new Dictionary<string,(double,double)>(StringComparer.Ordinal)
    {
        ["東京"] = (35.6762, 139.6503), ["大阪"] = (34.6937, 135.5023), ["名古屋"] = (35.1815, 136.9066), ["福岡"] = (33.5904, 130.4017), ["札幌"] = (43.0618, 141.3545), ["仙台"] = (38.2682, 140.8694), ["広島"] = (34.3853, 132.4553), ["那覇"] = (26.2124, 127.6809),
    };

    public async Task<CalendarWeatherResult> GetAsync(string region, CancellationToken cancellationToken)
    {
        if (!Regions.TryGetValue(region, out var point)) return new(false, "", "地域を選択してください。");
        // Invariant culture keeps a dot as the decimal separator on any locale, and days are
        // reported in Tokyo time.
        var url = $"https://api.open-meteo.com/v1/forecast?latitude={point.Latitude.ToString(CultureInfo.InvariantCulture)}&longitude={point.Longitude.ToString(CultureInfo.InvariantCulture)}&daily=weather_code,temperature_2m_max,temperature_2m_min&timezone=Asia%2FTokyo&forecast_days=7";
        // A timeout surfaces as cancellation while the caller's token is not cancelled, and it
        // gets its own message. Caller cancellation and other errors, such as a missing JSON field
        // or a date that won't parse, get the generic message.
        try
        {
            using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(json);
            var daily = document.RootElement.GetProperty("daily");
            var dates = daily.GetProperty("time").EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
            var max = daily.GetProperty("temperature_2m_max").EnumerateArray().Select(x => x.GetDouble()).ToArray();
            var min = daily.GetProperty("temperature_2m_min").EnumerateArray().Select(x => x.GetDouble()).ToArray();
            var codes = daily.TryGetProperty("weather_code", out var codeList) ? codeList.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetInt32() : -1).ToArray() : Array.Empty<int>();
            // A missing or short code array only drops the mark; non-numeric codes become -1,
            // which maps to no mark.
            string Mark(int index) => index < codes.Length ? WeatherMark(codes[index]) : "";
            // Temperatures round to whole degrees, so min 3.6 and max 11.2 give "4〜11℃", and days
            // are joined with a full-width space.
            var Text = string.Join("　", dates.Select((date,i)=>$"{DateOnly.Parse(date):M/d} {Mark(i)}{min[i]:0}〜{max[i]:0}℃"));
            var rows = dates.Select((date,i)=>new KeyValuePair<DateOnly,string>(DateOnly.Parse(date),$"{Mark(i)}{min[i]:0}〜{max[i]:0}℃")).ToDictionary(x=>x.Key,x=>x.Value);
            return new(true, Text, "") { Daily = rows };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return new(false, "", "天気予報の取得が時間切れになりました。"); }
        catch (Exception) { return new(false, "", "天気予報を取得できません。予定はそのまま表示します。"); }
    }

    /// <summary>
    /// Unlisted codes give an empty string; each mark ends with a space so the temperature follows
    /// it directly.
    /// </summary>
    public static string WeatherMark(int code) => code switch
    {
        0 => "☀晴れ ",
        1 or 2 => "⛅晴れ時々くもり ",
        3 => "☁くもり ",
        45 or 48 => "☁霧 ",
        51 or 53 or 55 or 56 or 57 => "☂霧雨 ",
        61 or 63 or 65 or 66 or 67 or 80 or 81 or 82 => "☂雨 ",
        71 or 73 or 75 or 77 or 85 or 86 => "❄雪 ",
        95 or 96 or 99 => "⛈雷雨 ",
        _ => ""
    };
}
