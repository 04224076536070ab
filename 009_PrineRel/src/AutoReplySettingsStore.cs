/*
 * Keeps the auto-reply settings as indented JSON in one file and uses one lock for reads and
 * writes. Get falls back to disabled with a 30-minute delay when the file is missing, the JSON
 * reads as null, or the stored delay is not an allowed value. Save checks its input first, then
 * writes through a temporary file.
 */
using System.Net.Mail;
using System.Text.Json;

namespace PrineRel;

public sealed record AutoReplySettings(bool Enabled, int DelayMinutes,
    bool NotificationEnabled = false, string? NotificationEmail = null);

public sealed class AutoReplySettingsStore
{
    /// <summary>
    /// DelayMinutes must be one of these values, and both Get and Save check it; for example, 45 is
    /// refused by Save and replaced by the default in Get.
    /// </summary>
    private static readonly int[] AllowedMinutes = [1, 5, 10, 15, 30, 60, 120, 240];
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string path;
    private readonly object gate = new();

    public AutoReplySettingsStore(string path)
    {
        this.path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }

    public AutoReplySettings Get()
    {
        lock (gate)
        {
            if (!File.Exists(path))
            {
                return new AutoReplySettings(false, 30, false, null);
            }
            AutoReplySettings value = JsonSerializer.Deserialize<AutoReplySettings>(
                File.ReadAllText(path), Json) ?? new AutoReplySettings(false, 30, false, null);
            // An unlisted delay replaces the whole record with the default, so the stored
            // notification fields are dropped as well.
            return AllowedMinutes.Contains(value.DelayMinutes) ? value : new AutoReplySettings(false, 30, false, null);
        }
    }

    public AutoReplySettings Save(AutoReplySettings value)
    {
        if (!AllowedMinutes.Contains(value.DelayMinutes))
        {
            throw new InvalidDataException("返信時間を選択してください。");
        }
        if (value.NotificationEnabled)
        {
            // A null address becomes an empty string, which MailAddress rejects, so enabling
            // notification without an address fails here.
            try { _ = new MailAddress(value.NotificationEmail ?? ""); }
            catch { throw new InvalidDataException("別端末の通知先メールアドレスを正しく入力してください。"); }
        }
        lock (gate)
        {
            // The JSON goes to a sibling .tmp file first and is then moved over the real path, so
            // a failed write leaves the previous file in place.
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value, Json), new System.Text.UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
            return value;
        }
    }
}
