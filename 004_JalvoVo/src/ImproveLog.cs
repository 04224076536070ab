/*
 * Appends one failure entry to 改善エラー.log in the given folder, creating the folder first: a
 * tab-separated line of time, operation, exception type and message, then the stack trace. Any
 * write failure is swallowed.
 */
using System;
using System.IO;
using System.Windows;

namespace JalvoVo;

/// <summary>
/// 改善・指摘まわりの取りこぼしを置く。書き出す先は改善機能の置き場（EXE-1763）。
/// 書けないときも改善機能自体は止めない。
/// </summary>
internal static class ImproveLog
{
    public static void Write(string folder, string operation, Exception exception)
    {
        try
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "改善エラー.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{operation}\t{exception.GetType().Name}\t{exception.Message}{Environment.NewLine}" +
                $"{exception.StackTrace}{Environment.NewLine}");
        }
        catch
        {
            // 記録の失敗で改善機能自体を止めない（ここだけ例外的に黙る）。
        }
    }
}
