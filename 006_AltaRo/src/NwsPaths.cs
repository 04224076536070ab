namespace AltaRo;

/// <summary>
/// 会社のデータの置き場（共有フォルダ）と、その中のアプリごとのフォルダを決める。
/// 置き場は、ログインで決まった会社のフォルダ → 環境変数 NWS_AI_DATA → 開発中の印 → この端末で選んだ共有先 の順に見る。
/// </summary>
public static class NwsPaths
{
    /// <summary>置き場を指す環境変数。</summary>
    public const string EnvironmentVariableName = "NWS_AI_DATA";

    /// <summary>開発中のフォルダに置く印。</summary>
    public const string DevMarkerFile = "BRILEVIO_AI_開発中.txt";

    /// <summary>この端末で選んだ共有先を書いておくファイル（端末の置き場の中）。</summary>
    public const string ChosenRootFile = "会社の置き場.txt";

    /// <summary>置き場移設のとき、元のフォルダに残す行き先の印。</summary>
    public const string MovedMarkerFile = "IXVOFEN_移設先.txt";

    /// <summary>置き場がどこから決まったか。</summary>
    public enum Source { SharedFolder, EnvironmentVariable, DevMarker }

    /// <summary>共通ログインで決まった会社のフォルダ。決まっていなければ null。</summary>
    public static string? SessionRoot { get; set; }

    /// <summary>アプリ名と置き場のフォルダ名。</summary>
    private static readonly Dictionary<string, string> Folders = new()
    {
        ["共通ログイン"] = "A01_共通ログイン",
        ["取引先管理"] = "A02_取引先管理",
        ["プロジェクト管理"] = "A03_プロジェクト管理",
        ["AIメール"] = "A09_AIメール",
    };

    /// <summary>この端末だけの置き場（%LOCALAPPDATA%\IXVOFEN、試験では IXVOFEN_TEST_LOCAL の下）。</summary>
    private static string LocalBase
    {
        get
        {
            var test = Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL");
            var local = string.IsNullOrWhiteSpace(test)
                ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : test.Trim();
            return Path.Combine(local, "IXVOFEN");
        }
    }

    /// <summary>この端末で選んだ会社の置き場（環境変数が先）。決まっていなければ null。</summary>
    public static string? ChosenRoot
    {
        get
        {
            var env = Environment.GetEnvironmentVariable(EnvironmentVariableName);
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            var file = Path.Combine(LocalBase, ChosenRootFile);
            if (!File.Exists(file)) return null;
            var chosen = File.ReadAllText(file).Trim();
            return chosen.Length == 0 ? null : chosen;
        }
    }

    /// <summary>いま使う置き場と、それがどこから決まったか。</summary>
    private static (string Root, Source From) Root()
    {
        if (!string.IsNullOrWhiteSpace(SessionRoot)) return (SessionRoot.Trim(), Source.SharedFolder);
        var env = Environment.GetEnvironmentVariable(EnvironmentVariableName);
        if (!string.IsNullOrWhiteSpace(env)) return (env.Trim(), Source.EnvironmentVariable);
        var dev = FindDeveloperFolder();
        if (dev is not null) return (dev, Source.DevMarker);
        return (ChosenRoot ?? Path.Combine(LocalBase, "共有"), Source.SharedFolder);
    }

    /// <summary>いま使う置き場。</summary>
    public static string CurrentRoot() => Root().Root;

    /// <summary>アプリの設定の置き場所と、それがどこから決まったか。</summary>
    public static (string Where, Source From) Decide(string appName)
    {
        var (root, from) = Root();
        return (Path.Combine(root, FolderNameOf(appName)), from);
    }

    /// <summary>共通ログインの置き場（利用者の台帳など）。</summary>
    public static string AuthFolder => Path.Combine(CurrentRoot(), FolderNameOf("共通ログイン"));

    /// <summary>アプリ名から置き場のフォルダ名（A03_プロジェクト管理 など）。知らない名前はそのまま。</summary>
    public static string FolderNameOf(string appName)
    {
        var name = (appName ?? "").Trim();
        if (Folders.TryGetValue(name, out var folder)) return folder;
        // すでにフォルダ名（A03_プロジェクト管理）で渡されたときは、そのまま使う。
        return name;
    }

    /// <summary>アプリの共有フォルダ。</summary>
    public static string SharedDataFolder(string appName) => Path.Combine(CurrentRoot(), FolderNameOf(appName));

    /// <summary>アプリの共有フォルダの中のファイル。フォルダが無ければ作る。</summary>
    public static string SharedFile(string appName, string fileName)
    {
        var folder = SharedDataFolder(appName);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, fileName);
    }

    /// <summary>この端末・この利用者だけのフォルダ。</summary>
    public static string UserDataFolder(string appName)
    {
        var folder = Path.Combine(LocalBase, FolderNameOf(appName));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>置き場に書き込めるか。書けるなら null、書けなければその理由。</summary>
    public static string? CheckRootWritable(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return "保存先が決まっていません。";
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, ".書き込み確認_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return $"保存先（{folder}）に書き込めません。";
        }
    }

    /// <summary>開発中の印があるフォルダを、実行ファイルの場所から上へ探す。無ければ null。</summary>
    public static string? FindDeveloperFolder()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, DevMarkerFile))) return dir.FullName;
        return null;
    }

    /// <summary>置き場が移設されていれば、その行き先。移っていなければ null。</summary>
    public static string? MovedTo(string folder)
    {
        try
        {
            var marker = Path.Combine(folder, MovedMarkerFile);
            if (!File.Exists(marker)) return null;
            var to = File.ReadAllText(marker).Trim();
            return to.Length == 0 ? null : to;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>共通ログインの置き場に置く、利用者と権限の台帳。</summary>
    private static readonly string[] AuthFiles = { "landeria.db", "社員の一覧.json", "AIユーザー別利用設定_v1.json" };

    /// <summary>
    /// アプリの置き場に残っている古い利用者の台帳を、共通ログインの置き場へ一度だけ写す。
    /// 共通ログインの置き場にすでにある台帳は触らない。
    /// </summary>
    public static void CopyAuthOnce(string appName)
    {
        try
        {
            var from = SharedDataFolder(appName);
            var to = AuthFolder;
            if (!Directory.Exists(from) || Path.GetFullPath(from) == Path.GetFullPath(to)) return;
            foreach (var name in AuthFiles)
            {
                var source = Path.Combine(from, name);
                var target = Path.Combine(to, name);
                if (!File.Exists(source) || File.Exists(target)) continue;
                Directory.CreateDirectory(to);
                File.Copy(source, target);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 写せなくても起動は止めない */ }
    }
}
