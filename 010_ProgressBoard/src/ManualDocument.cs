/*
 * Finds the nearest manual folder by walking up from a start directory, which defaults to the
 * application base directory, then opens that folder in the shell or shows a notice when none is
 * found. HasPdf lets a screen hide the manual button while that folder holds no PDF.
 */
using System;
using System.Linq;
using System.Windows;

namespace ProgressBoard;

/// <summary>
/// 画面に置く「取説」ボタンの機能。取説フォルダーを探して開く。
/// 中身が空のあいだはボタンを出さない（HasPdf）。
/// </summary>
public static class ManualDocument
{
    public const string FolderName = "取説";
    public const string NotFoundMessage =
        "取説のファイルがありません（共通ログインの ZIP の「取説」フォルダーにあります）。";
    public const string NoPdfNote =
        "使い方は、各画面の右上の［利用方法］ボタンでご覧になれます。";

    /// <summary>「取説」を名前に持つフォルダーの一番近いもの（上へ探す）。</summary>
    public static string FindFolder(string startFrom = null)
    {
        // Each ancestor is checked in turn; starting at a\b it tries a\b\取説, then a\取説, then the
        // root, and returns null past the root.
        for (var dir = new System.IO.DirectoryInfo(startFrom ?? AppContext.BaseDirectory);
             dir != null; dir = dir.Parent)
        {
            var candidate = System.IO.Path.Combine(dir.FullName, FolderName);
            if (System.IO.Directory.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>PDFが１つでもあるか（ボタンを出してよいか）。開けない場所はPDFなしとみなす。</summary>
    public static bool HasPdf(string startFrom = null)
    {
        try
        {
            var dir = FindFolder(startFrom);
            // The search covers subfolders, and Any stops at the first PDF found.
            return dir != null && System.IO.Directory.EnumerateFiles(dir, "*.pdf",
                System.IO.SearchOption.AllDirectories).Any();
        }
        catch (System.IO.IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>取説フォルダーを開く。見つからなければ案内を出す。</summary>
    public static void Open(Window owner)
    {
        var folder = FindFolder(null);
        if (folder == null)
        {
            MessageBox.Show(owner, NotFoundMessage, "取説（PDF）", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        try
        {
            // UseShellExecute must be true so the folder path is opened by the shell instead of
            // being run as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Any exception from the shell is shown with its message instead of being thrown.
            MessageBox.Show(owner, "取説のフォルダーを開けませんでした。\n" + ex.Message,
                "取説（PDF）", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
