using System.Text;

namespace EvbeVia;

/// <summary>AIメール（009）を動かし続けるかの決まり。</summary>
public static class MailKeep
{
    /// <summary>画面なしの AIメールが、手元の許可を見直す間隔。</summary>
    public static TimeSpan CheckEvery { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>手元の許可をサーバーに合わせる時の値。もう同じなら null（書かない）。</summary>
    public static bool? SyncLocalPermission(bool serverAllows, bool localAllows) =>
        serverAllows == localAllows ? null : serverAllows;

    /// <summary>画面なしで動く時に、誰の許可を見るかを控える所。</summary>
    public static string RememberFile { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVOFEN", "AIメールの利用者.txt");

    public static void Remember(int userId)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RememberFile)!);
            File.WriteAllText(RememberFile, userId.ToString(System.Globalization.CultureInfo.InvariantCulture), new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { AppLog.Write("AIメール：利用者を控えられない"); }
    }

    public static int? RememberedUser()
    {
        try { return File.Exists(RememberFile) && int.TryParse(File.ReadAllText(RememberFile).Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) ? id : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>画面なしの AIメールを動かし続けるか：控えた利用者がいて、手元の許可があるときだけ。</summary>
    public static bool KeepsRunning(Func<int, bool> localAllows) =>
        RememberedUser() is { } user && localAllows(user);
}
