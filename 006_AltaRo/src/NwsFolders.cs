/*
 * Holds an app's folder settings (main material folder, backup folder and free-space threshold) as
 * JSON in the app's shared file. Check validates the folder choices, and CheckFreeSpace hands the
 * space check to NwsFreeSpaceGuard. The other methods derive the works folder under the main
 * folder, or under a per-user folder when none is set, and read or create folders beneath it.
 */
using System.Text.Json;

namespace AltaRo;

/// <summary>
/// 資料フォルダ（メイン）・バックアップ先・空きの下限の設定。アプリの置き場の フォルダ.json に保存する。
/// </summary>
public sealed class NwsFolders
{
    public const string FileName = "フォルダ.json";

    /// <summary>資料フォルダ。決まっていなければ空。</summary>
    public string MainFolder { get; set; } = "";

    /// <summary>バックアップ先。決まっていなければ空。</summary>
    public string BackupFolder { get; set; } = "";

    /// <summary>書いたあとに残す空きの下限（GB）。0 は測らない。</summary>
    public int FreeSpaceWarningGb { get; set; } = 10;

    /// <summary>移設する前の資料フォルダ。</summary>
    public List<string> PreviousMainFolders { get; set; } = new();

    /// <summary>
    /// Shared by every Save. Relaxed escaping keeps folder paths with Japanese names readable in
    /// the file.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static NwsFolders Load(string appName)
    {
        var path = NwsPaths.SharedFile(appName, FileName);
        if (!File.Exists(path)) return new NwsFolders();
        // JSON nulls override the initializers, so the string and list defaults are restored
        // below.
        var f = JsonSerializer.Deserialize<NwsFolders>(File.ReadAllText(path)) ?? new NwsFolders();
        f.MainFolder ??= "";
        f.BackupFolder ??= "";
        f.PreviousMainFolders ??= new();
        return f;
    }

    public void Save(string appName)
        => File.WriteAllText(NwsPaths.SharedFile(appName, FileName), JsonSerializer.Serialize(this, WriteOptions));

    /// <summary>フォルダの決め方を確かめ、直すところを並べて返す（★は保存を止める）。</summary>
    public List<string> Check()
    {
        var 語 = new List<string>();
        // A main folder problem is reported only once: empty, or else missing.
        if (MainFolder.Length == 0) 語.Add("★資料フォルダを決めてください。");
        else if (!Directory.Exists(MainFolder)) 語.Add($"★資料フォルダが見つかりません（{MainFolder}）。");
        // The inside test runs only when both paths are set. A backup folder that does not exist
        // is not reported here.
        if (BackupFolder.Length == 0) 語.Add("★バックアップ先を決めてください。");
        else if (MainFolder.Length > 0 && Inside(BackupFolder, MainFolder))
            語.Add("★バックアップ先を資料フォルダの中にしないでください。資料と一緒に消えてしまいます。");
        return 語;
    }

    private static bool Inside(string folder, string parent)
    {
        // Both paths get a trailing separator. So D:\Data2 is not inside D:\Data, but
        // D:\Data\Backup is, and so is D:\Data itself.
        var f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var p = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return f.StartsWith(p, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>資料フォルダの空きが下限を割っていれば、その知らせ。足りていれば null。</summary>
    public string? CheckFreeSpace()
    {
        if (MainFolder.Length == 0) return null;
        // Checks with zero bytes to write, together with this object's settings. An unset main
        // folder skips the check and returns null.
        var r = new NwsFreeSpaceGuard().CanWrite(MainFolder, 0, this);
        return r.CanWrite ? null : r.Message;
    }

    /// <summary>制作物の置き場。資料フォルダが決まっていなければ、この端末に置く。</summary>
    public string WorksRoot(string appName)
        => MainFolder.Length > 0 ? Path.Combine(MainFolder, "制作物") : Path.Combine(NwsPaths.UserDataFolder(appName), "制作物");

    /// <summary>制作物を持っている人（制作物の下のフォルダ名）。</summary>
    public List<string> PeopleWithWorks(string appName)
    {
        var root = WorksRoot(appName);
        if (!Directory.Exists(root)) return new List<string>();
        // Each subfolder name of the works folder counts as one person, sorted with the default
        // string comparer.
        return Directory.EnumerateDirectories(root).Select(Path.GetFileName).OfType<string>().OrderBy(x => x).ToList();
    }

    /// <summary>その人の制作物の件数と大きさ。</summary>
    public (int Count, long Bytes) WorksSize(string appName, string person)
    {
        // person is joined as it stands. A name with no folder gives (0, 0).
        var folder = Path.Combine(WorksRoot(appName), person);
        if (!Directory.Exists(folder)) return (0, 0);
        // Count and size include every nested file.
        var files = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
        return (files.Count, files.Sum(f => f.Length));
    }

    /// <summary>資料フォルダに、その年のフォルダ（顧客・自社・その他）を作る。</summary>
    public void EnsureYear(int year)
    {
        // Nothing is created until a main folder is set. Year folders that already exist are left
        // as they are.
        if (MainFolder.Length == 0) return;
        foreach (var kind in new[] { "顧客", "自社", "その他" })
            Directory.CreateDirectory(Path.Combine(MainFolder, year.ToString(), kind));
    }
}
