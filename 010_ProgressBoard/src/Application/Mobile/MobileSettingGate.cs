/*
 * Decides for each tenant whether mobile features are used by reading one JSON settings file under
 * the place root. The fields are checked in a fixed order, and the first check that fails returns
 * off with its reason code. A missing file, a root that is not an object, a bad field or a caught
 * read or parse error all give off. Only a file that passes every check and has enabled set to
 * JSON true gives on.
 */
using System.Text.Json;

namespace ProgressBoard.Application.Mobile;

/// <summary>
/// ProgressBoard の「スマホ関連を使うか」ゲート。
/// <para/>
/// テナントごとの設定は `A01_共通ログイン/スマホ/設定.json` に置く。
/// 契約：`スマホ/設定.json`（enabled / contractVersion / tenantId / saveConfirmed など）。
/// 未知・旧版・壊れた設定は使わない側に倒す。
/// 検証順序は tenant → contractVersion → saveConfirmed → enabled。
/// </summary>
public static class MobileSettingGate
{
    /// <summary>このコードが読める契約版。これ以外は旧版・未知として使わない側に倒す。</summary>
    public const int ContractVersion = 1;

    /// <summary>契約の置き場の区画。</summary>
    public const string AuthFolder = "A01_共通ログイン";

    public const string MobileFolder = "スマホ";
    public const string SettingFile = "設定.json";

    /// <summary>置き場の絶対パス：{place_root}\A01_共通ログイン\スマホ\。</summary>
    public static string MobileDir(string placeRoot) => Path.Combine(placeRoot, AuthFolder, MobileFolder);

    /// <summary>
    /// 契約どおりの順序で検証し、使う/使わないを返す。
    /// </summary>
    public static Result Evaluate(string placeRoot, Guid tenantId)
    {
        // An empty tenant id is rejected before the disk is touched.
        if (tenantId == Guid.Empty) return new(false, "MOBILE_TENANT_UNKNOWN");

        string file = Path.Combine(MobileDir(placeRoot), SettingFile);
        if (!System.IO.File.Exists(file)) return new(false, "MOBILE_SETTING_MISSING");

        try
        {
            using JsonDocument doc = JsonDocument.Parse(System.IO.File.ReadAllText(file));
            JsonElement r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return new(false, "MOBILE_SETTING_UNREADABLE");

            // 契約の順序: tenant → contractVersion → saveConfirmed → enabled
            if (!r.TryGetProperty("tenantId", out JsonElement tenantEl) || tenantEl.ValueKind != JsonValueKind.String
                || !Guid.TryParse(tenantEl.GetString(), out Guid scopeTenant))
                return new(false, "MOBILE_SETTING_UNREADABLE");
            // A well-formed file that belongs to another tenant gets its own mismatch code rather
            // than the unreadable code.
            if (scopeTenant != tenantId) return new(false, "MOBILE_TENANT_MISMATCH");

            // GetInt32 throws FormatException for numbers that do not fit Int32, such as 1.5 or
            // 3000000000. The catch below then reports these as unreadable, not as an old or
            // unknown version.
            if (!r.TryGetProperty("contractVersion", out JsonElement verEl) ||
                verEl.ValueKind != JsonValueKind.Number || verEl.GetInt32() != ContractVersion)
                return new(false, "MOBILE_SETTING_OLD_OR_UNKNOWN");

            // Only the JSON literal true counts. The string "true", false or a missing field gives
            // unconfirmed.
            if (!r.TryGetProperty("saveConfirmed", out JsonElement confirmEl) ||
                confirmEl.ValueKind != JsonValueKind.True)
                return new(false, "MOBILE_SETTING_UNCONFIRMED");

            // A missing or non-true enabled field is not an error, so it gives MOBILE_OFF rather
            // than an unreadable code.
            bool open = r.TryGetProperty("enabled", out JsonElement enEl)
                        && enEl.ValueKind == JsonValueKind.True;
            return new(open, open ? "MOBILE_ON" : "MOBILE_OFF");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                   or InvalidOperationException or FormatException)
        {
            // A file deleted between the Exists check and the read throws an IOException and ends
            // up here. Exception types outside the filter propagate to the caller.
            return new(false, "MOBILE_SETTING_UNREADABLE");
        }
    }

    /// <param name="Open">スマホ連携を使うなら true。</param>
    /// <param name="Code">判定理由のコード。</param>
    public sealed record Result(bool Open, string Code)
    {
        /// <summary>スマホ連携の使う/使わないを表示する帯の語。</summary>
        public string BandText => Open ? "スマホ連携：使う" : "スマホ連携：使わない";
    }
}
