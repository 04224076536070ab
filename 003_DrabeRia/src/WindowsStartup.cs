/*
 * Keeps a per-user autostart entry in the current user's registry that launches the installed
 * executable with the mail-only flag. Register and Unregister go through IRunKeyStore. StoreFor
 * supplies the real registry key, a test key, or null, and null turns both operations into no-ops.
 * Register writes and then reads back to confirm, and Unregister deletes only an entry whose
 * command matches this install root. Access, I/O and security errors become Failed or false
 * instead of stopping the caller. DoneTextFor turns a Failed result into an extra notice.
 */
using Microsoft.Win32;

namespace DrabeRia;

// AIメールを Windows を起こした時に自動で始めるための、
// 「Windows が毎回動かすお約束」(Windows の決まった保存場所) を受け持つ係。
// ここでの書き換えは Windows 自身の仕組みを公式に指定し直すだけで、
// Windows の書き換え・設定の書き換え・DLLの注入はせず、管理者権限も要らない。
public static class WindowsStartup
{
    // 保存場所の中で使う名前
    public const string ValueName = "IXVOFEN AIメール";
    // 開かないで命令だけしてすぐ戻る、小さなしるし
    public const string MailOnlyArg = "--mail-only";
    // Windows が起きた時に毎回動かす一覧
    public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    // 「起こした時の自動始動」だけが外れ、他はすべて正常だった時に出す文章
    public const string FailedNoticeText =
        "Windows を起こした時に AIメールを自動で始める設定ができませんでした。" +
        "AIメールを使う時は、デスクトップの「IXVOFEN」から開いてください。" +
        "続く場合は、当社にご連絡ください。（support@helpdesk.example）";

    // 仕事が終わった時に見せる文章を作る。自動始動が設定できなかった時だけ、
    // 外れた旨の文をうしろに足す。だいじょうぶな時は元の文をそのまま返す。
    // 元の文の書き方は一切変えない (外れた時の案内だけを足す決まり)
    public static string DoneTextFor(Outcome outcome, string done) =>
        outcome == Outcome.Failed ? done + "\n\n" + FailedNoticeText : done;

    // 入れたフォルダの実行ファイルを引用符で囲み、しるしを付けた文を作る。
    public static string CommandFor(string root) =>
        $"\"{Path.Combine(Path.GetFullPath(root).TrimEnd('\\'), "EvbeVia.exe")}\" {MailOnlyArg}";

    // 保存場所に自動始動の登録をする。実行ファイルがないフォルダの登録は断り、
    // すでに同じ物なら足さない。管理者権限は求めず、書き替えられない時は
    // 自動始動を諦めるだけで仕事は元のとおり完了させる。
    public static Outcome Register(IRunKeyStore? store, string root)
    {
        if (store is null) return Outcome.Skipped;                       // 保存場所がない時は起こし時始動をしない
        // The executable is checked under the root as given, while CommandFor resolves it to a
        // full path first.
        if (!File.Exists(Path.Combine(root, "EvbeVia.exe"))) return Outcome.Skipped;

        // For example, root "C:\App\" becomes "\"C:\App\EvbeVia.exe\" --mail-only". The
        // quotes keep paths with spaces intact.
        var command = CommandFor(root);
        try
        {
            // 前の入れ方と同じフォルダの登録はそのままにする (同じ行をもう一つ足さない)
            if (string.Equals(store.Get(ValueName), command, StringComparison.OrdinalIgnoreCase))
                return Outcome.AlreadyRegistered;
            store.Set(ValueName, command);
            // Reading back after the write makes a store that silently drops the value report
            // Failed instead of Registered.
            return string.Equals(store.Get(ValueName), command, StringComparison.OrdinalIgnoreCase)
                ? Outcome.Registered : Outcome.Failed;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Only these three exception types land here; any other exception still reaches the
            // caller.
            return Outcome.Failed;
        }
    }

    // 仕事をやめる時は、入れたフォルダの登録だけを消し、読み直して消えたか確かめる。
    // 登録がない時やほかのフォルダの登録の時は何もせず成功とする。
    public static bool Unregister(IRunKeyStore? store, string root)
    {
        if (store is null) return true;
        try
        {
            var current = store.Get(ValueName);
            if (current is null) return true;                         // すでにない
            // Comparing against this root's own command leaves another install's entry untouched,
            // and that case still reports success.
            if (!string.Equals(current, CommandFor(root), StringComparison.OrdinalIgnoreCase)) return true; // ほかのもの
            store.Remove(ValueName);
            // Success is judged by a fresh read, so a value that is already gone at this point
            // also counts as removed.
            return store.Get(ValueName) is null;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // A false result means the entry may still be present.
            return false;
        }
    }

    // Windows の保存場所を決める係。検査用の設定 (IXVOFEN_SETUP_ROOT) がある時だけ
    // 保存場所の名前を差し替えられる (製品では差し替えず、Run のお約束を変えない)。
    // 検査中に差し替え先がない、または Run のお約束そのものを指す時は何も書かない
    public static IRunKeyStore? StoreFor(Func<string, string?> env)
    {
        // With no test root set, the real Run key is used and IXVOFEN_SETUP_RUNKEY is ignored.
        if (string.IsNullOrEmpty(env("IXVOFEN_SETUP_ROOT")))
            return new RegistryRunKeyStore(RunKeyPath);                      // 製品では必ず Run のお約束
        var key = env("IXVOFEN_SETUP_RUNKEY");
        // Trimming backslashes first means a value such as
        // "\Software\Microsoft\Windows\CurrentVersion\Run\" is also recognised as the live Run key
        // and refused.
        if (string.IsNullOrEmpty(key) || string.Equals(key.Trim('\\'), RunKeyPath, StringComparison.OrdinalIgnoreCase))
            return null;
        return new RegistryRunKeyStore(key.Trim('\\'));
    }

    // 本当の保存場所 (使う人の Windows)
    public sealed class RegistryRunKeyStore(string subKey) : IRunKeyStore
    {
        public string SubKey { get; } = subKey;

        public string? Get(string name)
        {
            // Opened read-only; a missing key and a non-string value both come back as null.
            using var key = Registry.CurrentUser.OpenSubKey(SubKey, false);
            return key?.GetValue(name) as string;
        }

        public void Set(string name, string value)
        {
            // CreateSubKey creates any missing part of the key path, so the first write works even
            // when the key is absent.
            using var key = Registry.CurrentUser.CreateSubKey(SubKey, true);
            key.SetValue(name, value, RegistryValueKind.String);
        }

        public void Remove(string name)
        {
            // If the key does not exist, key is null and nothing is deleted.
            using var key = Registry.CurrentUser.OpenSubKey(SubKey, true);
            key?.DeleteValue(name, false);   // 値がないことは問題にしない
        }
    }

    // 保存場所の読み書きのお約束
    public interface IRunKeyStore
    {
        string? Get(string name);
        void Set(string name, string value);
        void Remove(string name);
    }

    /// <summary>
    /// Only Failed makes DoneTextFor add the notice; the other three results leave the text
    /// unchanged.
    /// </summary>
    public enum Outcome
    {
        Registered,      // 登録できた
        AlreadyRegistered, // 前の入れ方と同じフォルダの登録はそのままにした
        Skipped,         // 起こした時の自動始動をしないときまり
        Failed,          // 書き替えられず、仕事は元のとおり完了させる
    }
}
