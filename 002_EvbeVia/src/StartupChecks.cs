using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace EvbeVia;

/// <summary>起動の途中で落ちないための見張り。</summary>
public static class StartupGuard
{
    public static void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("画面", e.Exception);
        if (!IsStorageError(e.Exception)) return;
        // 保存先の不調だけは、落とさずに知らせる。
        e.Handled = true;
        FrontDialog.Show("会社の保存先（NAS）につながりません。社内のネットワークと NAS の電源を確かめてください。",
            "IXVOFEN", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>保存先（共有フォルダー）に届かない時の例外か。</summary>
    public static bool IsStorageError(Exception e) =>
        e is IOException or UnauthorizedAccessException
        || e.InnerException is { } inner && IsStorageError(inner);

    /// <summary>保存先を決めます。届かない・決められない時は null。</summary>
    public static string? ResolveFolder(Func<string?> folder)
    {
        try
        {
            var f = folder();
            if (string.IsNullOrWhiteSpace(f)) return null;
            // 届かない共有で止まらないよう、5 秒で見切る。
            var ok = Task.Run(() => { Directory.CreateDirectory(f); return Directory.Exists(f); });
            return ok.Wait(TimeSpan.FromSeconds(5)) && ok.Result ? f : null;
        }
        catch (Exception e) when (e is AggregateException or InvalidOperationException || IsStorageError(e))
        {
            AppLog.Write("起動：保存先を決められない " + e.GetType().Name);
            return null;
        }
    }
}

/// <summary>ZIP を展開せずに中から開いたか（エクスプローラーは一時フォルダーの「～.zip」の下に出して開く）。</summary>
public static class ZipRunCheck
{
    public static bool IsInsideZipTemp(string baseDirectory, string tempPath)
    {
        var b = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var t = Path.GetFullPath(tempPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!b.StartsWith(t, StringComparison.OrdinalIgnoreCase)) return false;
        return b[t.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
            .Any(s => s.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>この版を開いた印（版の所の「開いた.txt」、時刻一行）。入れる側が前の版を片付けてよいかを見ます。</summary>
public static class VersionedOpenMark
{
    public const string FileName = "開いた.txt";

    public static void Write(string baseDirectory)
    {
        try { File.WriteAllText(Path.Combine(baseDirectory, FileName), DateTime.UtcNow.ToString("O")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { AppLog.Write("起動：開いた印を書けない"); }
    }
}

/// <summary>setup が入れ替え中の印（IXVOFEN_入れ替え中.txt：番号と時刻）を置いているか。</summary>
public static class UpdateInProgress
{
    public const string Marker = "IXVOFEN_入れ替え中.txt";
    public static readonly TimeSpan Life = TimeSpan.FromMinutes(10);

    public static bool Active(string baseDirectory) => Active(baseDirectory, DateTime.UtcNow);

    public static bool Active(string baseDirectory, DateTime nowUtc)
    {
        try
        {
            var path = Path.Combine(baseDirectory, Marker);
            if (!File.Exists(path)) return false;
            var lines = File.ReadAllText(path).Replace("\r", "").Split('\n');
            // 書いた時刻が読めない印は、ファイルの時刻で測る。古い印は置き忘れとみなす。
            var at = lines.Length > 1 && DateTime.TryParse(lines[1], null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var t)
                ? t.ToUniversalTime() : File.GetLastWriteTimeUtc(path);
            return nowUtc - at <= Life;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}

/// <summary>デスクトップの「IXVOFEN」ショートカットを、起動のたびに置き直します（Windows だけ）。</summary>
public static class DesktopShortcut
{
    public static void EnsureForThisPc(string baseDirectory)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var target = Path.Combine(baseDirectory, "EvbeVia.exe");
            if (!File.Exists(target) || desktop.Length == 0) return;
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return;
            dynamic shell = Activator.CreateInstance(type)!;
            var link = shell.CreateShortcut(Path.Combine(desktop, "IXVOFEN.lnk"));
            link.TargetPath = target;
            link.WorkingDirectory = baseDirectory;
            link.Save();
        }
        catch (Exception e) { AppLog.Write("起動：ショートカットを置けない " + e.GetType().Name); }
    }
}
