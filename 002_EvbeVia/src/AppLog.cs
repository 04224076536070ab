using System.Text;

namespace EvbeVia;

/// <summary>玄関の記録（%LOCALAPPDATA%\IXVOFEN\玄関.log）。書けない時は黙って続けます。</summary>
public static class AppLog
{
    static readonly object 鍵 = new();

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVOFEN", "玄関.log");

    public static void Write(string text)
    {
        try
        {
            lock (鍵)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine,
                    new UTF8Encoding(false));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>記録を開きます（管理者の設定の［操作の記録を見る］）。</summary>
    public static void Open()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(FilePath) { UseShellExecute = true }); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { Error("記録を開く", e); }
    }

    public static void Error(string where, Exception? e) =>
        Write("エラー：" + where + "：" + (e is null ? "不明" : e.GetType().Name + " " + e.Message));
}
