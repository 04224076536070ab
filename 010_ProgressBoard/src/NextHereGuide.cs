/*
 * Shows a one-time "next here" hint on a button and records, per person and screen, that it was
 * pressed. Mark paints a red border, tooltip and automation status only while no mark file exists,
 * then attaches a one-shot Click handler that writes that file. Reset deletes the file so the hint
 * returns. The overloads without folder and person use DefaultFolder and MainWindow.CurrentPerson.
 * ClassifyFlowSteps separately labels workflow steps as done, current or upcoming.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace ProgressBoard;

/// <summary>
/// 「次はここです」をボタンの色・目印に出し、押した人には出さないよう印を残す。
/// 印は人とスクリーンごとのファイルで、MainWindow.CurrentPerson の人について DefaultFolder に置く。
/// </summary>
public static class NextHereGuide
{
    public static readonly Brush Red = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
    public const double Thickness = 2.5;
    public static string DefaultFolder => Path.Combine(A03LocalUserData.Root(), "IXVOFEN", "次はここ");

    // 誰ごと・どのスクリーンか。人は sha256 の先頭12字、スクリーンはファイル名に使えない字を _ にする
    public static string MarkFile(string folder, string person, string screen)
    {
        // The person is trimmed and lowercased before hashing, so " User " and "user" share one
        // mark. Only the first 12 hex characters (48 bits) of the SHA-256 are kept.
        var person_part = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((person ?? "").Trim().ToLowerInvariant()))).Substring(0, 12);
        // Splitting on invalid characters and joining with "_" replaces each one, so "a/b" becomes
        // "a_b".
        var screen_part = string.Join("_", screen.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(folder, person_part + "_" + screen_part + ".txt");
    }

    public static bool IsDone(string folder, string person, string screen) => File.Exists(MarkFile(folder, person, screen));
    public static bool ShouldShow(string folder, string person, string screen) => !IsDone(folder, person, screen);

    /// <summary>
    /// 押された印を刻む（押した時刻を書く）。失敗しても画面は止めない。
    /// </summary>
    public static void MarkDone(string folder, string person, string screen)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var mark_file = MarkFile(folder, person, screen);
            var now = DateTimeOffset.Now;
            // IsDone only checks that the file exists; the timestamp written here is for a person
            // to read.
            File.WriteAllText(mark_file, now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* 表示は壊さない */ }
    }

    /// <summary>押された印を消して、もう一度出すようにする</summary>
    public static void Reset(string folder, string person, string screen)
    {
        try { File.Delete(MarkFile(folder, person, screen)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static bool ShouldShow(string screen) => ShouldShow(DefaultFolder, MainWindow.CurrentPerson, screen);
    public static void MarkDone(string screen) => MarkDone(DefaultFolder, MainWindow.CurrentPerson, screen);
    public static void Reset(string screen) => Reset(DefaultFolder, MainWindow.CurrentPerson, screen);

    /// <summary>
    /// 次はここです を出す（ボタン1つ）。まだ押していない人にだけ、赤枠・ツールチップ・状態を付ける
    /// </summary>
    public static void Mark(ButtonBase target, string screen, string label)
        => Mark(target, DefaultFolder, MainWindow.CurrentPerson, screen, label);

    public static void Mark(ButtonBase? target, string folder, string person, string screen, string label)
    {
        if (target is null) return;
        if (!ShouldShow(folder, person, screen)) return;

        target.BorderBrush = Red;
        target.BorderThickness = new Thickness(Thickness);
        var tip = "次はここ（" + label + "）";
        // An existing non-empty string tooltip is kept below the hint. A tooltip of any other type
        // is replaced.
        target.ToolTip = target.ToolTip is string had && had.Length > 0 ? tip + "\n" + had : tip;
        // 色を見られない人にも届くよう、読み上げ用の状態にも出す
        AutomationProperties.SetItemStatus(target, "次はここ");
        // The click handler is attached only when the hint is actually shown.
        AttachOnce(target, folder, person, screen);
    }

    /// <summary>押したら一度だけ印を刻み、その後は外れる</summary>
    public static void AttachOnce(ButtonBase? target, string screen) => AttachOnce(target, DefaultFolder, MainWindow.CurrentPerson, screen);

    public static void AttachOnce(ButtonBase? target, string folder, string person, string screen)
    {
        RoutedEventHandler? handler = null;
        // The handler is declared before it is assigned so the lambda can refer to itself and
        // remove itself after the first click.
        handler = (_, _) =>
        {
            MarkDone(folder, person, screen);
            target!.Click -= handler;
        };
        target!.Click += handler;
    }

    /// <summary>
    /// 工程ごとに 済／いまここ／これから を決める。
    /// いまここ が2つ出ないよう「最初のこれから」だけ。
    /// 数が合わないのは呼び出し側の間違いなので投げる。黙って直さない
    /// </summary>
    public static IReadOnlyList<(string Label, string ClassName)> ClassifyFlowSteps(IReadOnlyList<string> labels, IReadOnlyList<bool> done)
    {
        if (labels.Count != done.Count) throw new ArgumentException("labels と done の数が違います。");

        // current stays -1 when every step is done, so no step gets いまここ.
        var current = -1;
        for (int i = 0; i < done.Count; i++) if (!done[i]) { current = i; break; }

        var result = new List<(string, string)>();
        // For example, done = [true, false, false] gives 済, いまここ, これから.
        for (int i = 0; i < labels.Count; i++) result.Add((labels[i], done[i] ? "済" : i == current ? "いまここ" : "これから"));
        return result;
    }

    /// <summary>すべての工程が済か</summary>
    public static bool AllDone(IReadOnlyList<bool> done) => done.All(x => x);
}
