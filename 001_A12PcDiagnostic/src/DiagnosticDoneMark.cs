/*
 * Leaves a small marker file per user ID once a full check, including the speed test, has
 * finished. The caller first asks ShouldWrite, then picks the ID with ResolveUser, then calls
 * Write. Write builds the text in a side file and moves or replaces it into place. An IO or
 * permission failure there yields null instead of an exception, so the diagnosis itself is
 * unaffected.
 */
using System;
using System.IO;
using System.Text;

namespace A12.PcDiagnostic;

/// <summary>
/// 「調べ終えた」印。
///
/// 「この PC を調べる」で 5 項目すべてを調べ、速さの試験まで完了したときに、
/// 使える user_id がある場合に限り、ファイルを 1 つ書き残す。
///
/// - 保存場所は「{%LOCALAPPDATA%}\IXVOFEN\導入手順\」固定（外部へ送らない）。
/// - user_id がない場合はファイルを書かない。
/// - 書き込みに失敗しても、画面の表示と終了判定には影響させない。
/// </summary>
public static class DiagnosticDoneMark
{
    public const string TestLocalEnvName = "IXVOFEN_TEST_LOCAL";
    public const string UserEnvName = "IXVOFEN_PC_DIAG_USER";

    /// <summary>保存先フォルダ。テストでは環境変数 IXVOFEN_TEST_LOCAL で本番の場所から隔離する。</summary>
    internal static string Folder { get; set; } = DefaultFolder(Environment.GetEnvironmentVariable(TestLocalEnvName));

    /// <summary>
    /// A null or whitespace-only test value is ignored and local app data is used instead.
    /// Otherwise the value is trimmed and becomes the root, and the same two subfolders are
    /// appended under either root.
    /// </summary>
    public static string DefaultFolder(string? testLocal) => Path.Combine(
        string.IsNullOrWhiteSpace(testLocal) ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : testLocal.Trim(),
        "IXVOFEN", "導入手順");

    /// <summary>印ファイルの名前。</summary>
    public static string FileName(Guid userId) => "PC診断_調べ終えた_" + userId.ToString("D") + ".txt";

    /// <summary>
    /// 印を書くべきか。
    /// 5 項目すべてを調べ、速さの試験が完了したときだけ書く。
    /// </summary>
    public static bool ShouldWrite(bool measured, SampleResult? result) => measured && result?.Code == "完了";

    /// <summary>
    /// 書き込みに使う user_id。
    /// ヘルパーから渡された user_id を優先し、ない場合は環境変数 IXVOFEN_PC_DIAG_USER の値を使う。
    /// どちらもない場合は null を返し、印ファイルを書かない。
    /// </summary>
    public static Guid? ResolveUser(Guid? handoffUserId, string? envValue)
    {
        // A usable handoff ID wins even when the environment variable holds another valid GUID. An
        // empty GUID from either source counts as missing, and an unparsable variable value gives
        // null.
        if (handoffUserId is Guid fromHandoff && fromHandoff != Guid.Empty) return fromHandoff;
        if (!string.IsNullOrWhiteSpace(envValue) && Guid.TryParse(envValue.Trim(), out var id) && id != Guid.Empty)
            return id;
        return null;
    }

    /// <summary>
    /// 印を書く。書けたら保存したファイルのパスを返す。失敗しても例外は外へ出さない（診断は最後まで動く）。
    /// </summary>
    public static string? Write(Guid? userId, DateTime at, string version)
    {
        // user_id がない場合は印ファイルを書かない。
        if (userId is not Guid id || id == Guid.Empty) return null;
        string? temp = null;
        // An IOException or UnauthorizedAccessException anywhere in this block, including from
        // creating the folder, returns null after the side file is deleted, if it was already
        // named.
        try
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, FileName(id));
            // Writing the full text to a side file first means the existing marker is never left
            // half-written.
            temp = path + ".書き込み中";
            File.WriteAllText(temp,
                "調べ終えた日時=" + at.ToString("yyyy-MM-ddTHH:mm:sszzz") + "\r\n版=" + version + "\r\n",
                new UTF8Encoding(false));
            // File.Move throws when the target exists, so an existing marker is swapped out with
            // File.Replace, with no backup file.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
            return path;
        }
        catch (IOException) { RemoveTemp(temp); return null; }
        catch (UnauthorizedAccessException) { RemoveTemp(temp); return null; }
    }

    private static void RemoveTemp(string? temp)
    {
        if (temp is null) return;
        try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
