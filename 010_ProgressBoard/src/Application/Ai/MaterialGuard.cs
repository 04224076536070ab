/*
 * Vets files dropped in as material before they reach the AI, in two passes. Screen is a cheap
 * synchronous pass that works from file system facts only: folder or missing path, extension,
 * duplicates, size, the per-drop count and the running total. InspectAsync runs the content check
 * on a background task, bounded by a linked token that fires on user cancel or on timeout.
 * InspectOffice checks the header bytes, then opens the zip and caps its part count, its declared
 * expanded size and the visible text counted by CountTextChars. Each outcome is a Verdict, and its
 * Line renders the message shown to the user.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ProgressBoard.Application.Ai;

/// <summary>
/// 「眼」に渡す材料。
///
/// 受け入れるのは次だけです。txt・md・csv・docx・xlsx。
/// それ以外、取れない・大きすぎる物、パスワードがかかる物は、眼に渡しません。
/// PDF・画像は対象外です。
///
/// 呼び分け：
///   本文を読まずに済む物（拡張子・件数・合計の大きさ）は Screen（同期・軽い）。
///   中身を開けて見る物（偽の拡張子・暗号化・本文の量）は InspectAsync。
///   重い検査は、画面を止めない別のスレッドで、止められる時間(15 秒)に収めて行います。
/// </summary>
public static partial class MaterialGuard
{
    public const long MiB = 1024L * 1024;
    /// <summary>
    /// 10 MiB is 10,485,760 bytes; the Screen messages state the three limits as literal text.
    /// </summary>
    public const long MaxFileBytes = 10 * MiB;
    public const int MaxFilesPerDrop = 5;
    public const long MaxTotalBytes = 20 * MiB;
    /// <summary>zip が開けた時の、中身の合計の上限。折り畳みと zip 爆弾を切る線。</summary>
    public const long MaxOfficeExpandedBytes = 32 * MiB;
    /// <summary>zip の中の部品（ファイル）の数の上限。</summary>
    public const int MaxOfficeParts = 256;
    /// <summary>Office の本文の文字数の上限。読みながら数え、超えたら止める。</summary>
    public const int MaxExtractChars = 100_000;
    /// <summary>
    /// Display text only, listed separately from AllowedExtensions, so the two must be kept
    /// matching by hand.
    /// </summary>
    public const string AllowedText = "txt、md、csv、docx、xlsx";

    public static readonly TimeSpan InspectTimeout = TimeSpan.FromSeconds(15);

    public static readonly string[] AllowedExtensions =
        { ".txt", ".md", ".csv", ".docx", ".xlsx" };

    public sealed record Verdict(string Path, bool Accepted, string Reason, string Next)
    {
        public string Name => System.IO.Path.GetFileName(Path);

        /// <summary>
        /// For an accepted file the size is read from disk again when the line is rendered, so it
        /// reflects the file at that moment.
        /// </summary>
        public string Line => Accepted
            ? $"✓ {Name}（{Size(Path)}）を材料に入れました。"
            : $"× {Name}：{Reason}　→ {Next}";
    }

    /// <summary>
    /// GetExtension returns an empty string for a name without an extension, so such a file is
    /// refused; lowering the case lets ".TXT" through.
    /// </summary>
    public static bool IsAllowedExtension(string path) =>
        AllowedExtensions.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// 軽い審査。はじいた物は載せた件に入りません（入れ直せます）。
    /// alreadyAccepted：もう材料に入っている物。合計・重複を超えさせません。
    /// </summary>
    public static List<Verdict> Screen(IReadOnlyList<string> paths, IReadOnlyCollection<string> alreadyAccepted)
    {
        var verdicts = new List<Verdict>();
        // Only allowed-extension entries are summed, and a length that cannot be read (-1) counts
        // as 0.
        long totalSoFar = alreadyAccepted.Where(IsAllowedExtension).Sum(p => Math.Max(0, SafeLength(p)));
        // Counts only files accepted in this call, so earlier drops do not use up the
        // MaxFilesPerDrop allowance.
        var countSoFar = 0;
        // Paths are compared as strings, ignoring case, so "A.txt" and "a.TXT" count as the same
        // file, but two different spellings of one path do not.
        var seen = new HashSet<string>(alreadyAccepted, StringComparer.OrdinalIgnoreCase);

        void Refuse(string path, string reason, string next) =>
            verdicts.Add(new Verdict(path, false, reason, next));

        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                Refuse(path, "フォルダーは材料にできません。", $"中のファイル（{AllowedText}）を 1 つずつ置いてください。");
                continue;
            }
            if (!System.IO.File.Exists(path))
            {
                Refuse(path, "ファイルが見つかりません。", "もう一度、置き直してください。");
                continue;
            }
            if (!IsAllowedExtension(path))
            {
                Refuse(path, $"この材料に使えない形式です。対応形式：{AllowedText}",
                    "対応形式に直してから置いてください。PDF・画像は、ここでは AI に渡しません。");
                continue;
            }
            if (!seen.Add(path))
            {
                Refuse(path, "同じファイルがもう入っています。", "そのままで使えます。");
                continue;
            }

            var length = SafeLength(path);
            string? reason = null;
            string? next = null;
            if (length < 0)
            {
                reason = "大きさを調べられませんでした。"; next = "ファイルを閉じてから、もう一度置いてください。";
            }
            else if (length == 0)
            {
                reason = "中身が空（0 バイト）です。"; next = "中身のあるファイルを置いてください。";
            }
            else if (length > MaxFileBytes)
            {
                reason = $"10 MiB を超えています（{Size(length)}）。";
                next = "必要な部分に分けて、10 MiB 以下にしてから置いてください。";
            }
            else if (countSoFar >= MaxFilesPerDrop)
            {
                reason = $"1 回に置けるのは {MaxFilesPerDrop} 件までです。";
                next = "先に置いた分を確かめてから、残りを置いてください。";
            }
            else if (totalSoFar + length > MaxTotalBytes)
            {
                reason = $"材料の合計が 20 MiB を超えます（今 {Size(totalSoFar)}）。";
                next = "要らない材料を外すか、必要な部分に分けてください。";
            }

            if (reason is not null)
            {
                seen.Remove(path);
                Refuse(path, reason, next!);
                continue;
            }

            totalSoFar += length;
            countSoFar += 1;
            verdicts.Add(new Verdict(path, true, "", ""));
        }

        return verdicts;
    }

    /// <summary>
    /// 重い審査（偽の拡張子・暗号化・本文の量）。中身を見るので、別のスレッドで、
    /// 止められる時間で行います。上限を超えたら、途中まで黙って送らず、理由を出します。
    /// </summary>
    public static async Task<Verdict> InspectAsync(string path, CancellationToken cancel, TimeSpan? timeout = null)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The linked source fires on either the caller's token or the timer; the catch below tells
        // them apart by checking the caller's token alone.
        limit.CancelAfter(timeout ?? InspectTimeout);
        try
        {
            // If the token is already cancelled when Task.Run is called, the task ends cancelled,
            // and that also lands in the OperationCanceledException branch.
            var task = Task.Run(() => Inspect(path, limit.Token), limit.Token);
            return await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 取り消し（押した）と、時間切れ（15 秒）は別の話です。
            return cancel.IsCancellationRequested
                ? new Verdict(path, false, "取り消しました。", "もう一度置けば、やり直せます。")
                : new Verdict(path, false, "中身の確かめに 15 秒以上かかったので止めました。", "必要な部分に分けて、小さくしてから置いてください。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IO and permission errors thrown inside the background task surface here through the
            // await.
            return new Verdict(path, false, "読み取れませんでした（開いたまま・権限なし・壊れ）。", "ファイルを閉じて、もう一度置いてください。");
        }
    }

    private static Verdict InspectText(string path, CancellationToken cancel)
    {
        // 全部は読まない。先頭だけで決める。
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // At most the first 8 KiB is read; a zero-length file gives an empty buffer and is
        // accepted.
        var head = new byte[Math.Min(stream.Length, 8192)];
        var got = stream.Read(head, 0, head.Length);
        cancel.ThrowIfCancellationRequested();
        // The search is limited to the bytes actually read; any zero byte means binary data or
        // UTF-16, where ASCII characters carry a zero byte.
        if (Array.IndexOf(head, (byte)0, 0, got) >= 0)
            return new Verdict(path, false,
                "文字のファイルではありません（中身が文字でないか、UTF-16 です）。",
                "メモ帳などで UTF-8 の文字として保存し直してから置いてください。");
        return new Verdict(path, true, "", "");
    }

    private static Verdict InspectOffice(string path, string ext, CancellationToken cancel)
    {
        var format = ext.TrimStart('.');
        using (var head = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var magic = new byte[4];
            var got = head.Read(magic, 0, 4);
            // D0 CF 11 E0 is the compound-file header, used both by the old binary formats and by
            // password-protected Office files.
            if (got >= 4 && magic[0] == 0xD0 && magic[1] == 0xCF && magic[2] == 0x11 && magic[3] == 0xE0)
                return new Verdict(path, false,
                    "パスワード付きか、古い形式（.doc/.xls）です。",
                    "パスワードを外し、.docx/.xlsx で保存し直してから置いてください。");
            // Docx and xlsx are zip files, so they must begin with "PK".
            if (got < 2 || magic[0] != 0x50 || magic[1] != 0x4B)
                return new Verdict(path, false,
                    $"{format} のファイルではありません（偽の拡張子か、壊れています）。",
                    "Word／Excel で開いて、.docx/.xlsx で保存し直してから置いてください。");
            // The stream is rewound so ZipArchive reads from the start; leaveOpen is set because
            // the outer using already disposes the stream.
            head.Position = 0;
            ZipArchive archive;
            try
            {
                archive = new ZipArchive(head, ZipArchiveMode.Read, leaveOpen: true);
            }
            catch (InvalidDataException)
            {
                return new Verdict(path, false, "壊れていて開けません。", "Word／Excel で開いて、保存し直してから置いてください。");
            }

            using (archive)
            {
                // 部品の数。数えるだけで切る。
                if (archive.Entries.Count > MaxOfficeParts)
                    return new Verdict(path, false,
                        $"中の部品が {MaxOfficeParts} を超えています（{archive.Entries.Count}）。",
                        "必要な部分だけを別のファイルにしてから置いてください。");
                // 開ける前に足し算で見る。途中で溢れて初めて気付く作りにしない。
                long expanded = 0;
                // Entry.Length is the uncompressed size declared in the zip directory, so the
                // total is checked before anything is decompressed.
                foreach (var e in archive.Entries)
                {
                    expanded += e.Length;
                    if (expanded > MaxOfficeExpandedBytes)
                        return new Verdict(path, false,
                            "展開すると 32 MiB を超えます。", "画像や要らないシートを減らすか、必要な部分に分けてください。");
                }
                // [Content_Types] と中核の部品が無いのは、zip だが Word／Excel ではない。
                var required = ext == ".docx"
                    ? new[] { "[Content_Types].xml", "word/document.xml" }
                    : new[] { "[Content_Types].xml", "xl/workbook.xml" };
                // GetEntry matches the exact, case-sensitive name.
                if (required.Any(n => archive.GetEntry(n) is null))
                    return new Verdict(path, false,
                        $"{format} の中身ではありません（偽の拡張子か、壊れています）。",
                        "Word／Excel で開いて、保存し直してから置いてください。");
                // 本文の量。中身を開いて数える。
                long chars = 0;
                foreach (var entry in archive.Entries.Where(e => IsTextPart(ext, e.FullName)))
                {
                    cancel.ThrowIfCancellationRequested();
                    using var s = new StreamReader(entry.Open(), Encoding.UTF8);
                    // The remaining budget is passed in. For example, with 99,990 characters
                    // already counted the limit is 11: a part with 10 characters brings the total
                    // to exactly 100,000 and passes, while one with 11 goes over and is refused.
                    chars += CountTextChars(s, MaxExtractChars + 1 - chars, cancel);
                    if (chars > MaxExtractChars)
                        return new Verdict(path, false,
                            "本文が 10 万字を超えています。",
                            "必要な部分だけを別のファイルにしてから置いてください（途中までを黙って送る事はしません）。");
                }
            }
        }
        return new Verdict(path, true, "", "");
    }

    /// <summary>
    /// limit まで数えたら返します（それ以上は読みません）。呼び側はその字数で超過を判定する。
    /// <c>&lt; &gt;</c> の中は数えません。装飾の文字数（例: w:rPr の色や番号の指定）で、
    /// 本文の量を測らないために。
    /// </summary>
    private static long CountTextChars(TextReader reader, long limit, CancellationToken cancel)
    {
        long count = 0;
        var inTag = false;
        var buffer = new char[8 * 1024];
        int n;
        // Whitespace is not counted, and the limit is checked only after each 8 KiB buffer, so the
        // returned count can run past the limit by up to one buffer.
        while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancel.ThrowIfCancellationRequested();
            for (int i = 0; i < n; i++)
            {
                var ch = buffer[i];
                // Everything between '<' and the next '>' is skipped, even across buffer reads,
                // because inTag carries over; text outside markup is counted without decoding
                // entities, so "&amp;" counts as five characters.
                if (inTag)
                {
                    if (ch == '>')
                        inTag = false;
                    continue;
                }
                if (ch == '<')
                {
                    inTag = true;
                    continue;
                }
                if (!char.IsWhiteSpace(ch))
                    count++;
            }
            if (count > limit)
                return count;
        }
        return count;
    }

    /// <summary>本文の量を数える部品。</summary>
    private static bool IsTextPart(string ext, string name)
    {
        // Names are matched case-sensitively, so header1.xml and footer2.xml count, while
        // relationship files ending in .rels do not.
        if (ext == ".docx")
            return name == "word/document.xml" || name == "word/footnotes.xml" || name == "word/endnotes.xml"
                || name == "word/comments.xml"
                || ((name.StartsWith("word/header", StringComparison.Ordinal)
                    || name.StartsWith("word/footer", StringComparison.Ordinal))
                    && name.EndsWith(".xml", StringComparison.Ordinal));
        // Any extension other than .docx takes the xlsx rule: shared strings plus every worksheet
        // XML.
        return name == "xl/sharedStrings.xml"
            || (name.StartsWith("xl/worksheets/", StringComparison.Ordinal) && name.EndsWith(".xml", StringComparison.Ordinal));
    }

    private static long SafeLength(string path)
    {
        // A missing file raises FileNotFoundException, which is an IOException, so it also returns
        // -1.
        try { return new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return -1; }
    }

    public static string Size(string path) => Size(SafeLength(path));

    public static string Size(long bytes)
    {
        if (bytes < 0) return "大きさ不明";
        // Integer division drops the remainder, so 2,047 bytes shows "1 KB" and 512 bytes is
        // raised to "1 KB"; 1,572,864 bytes shows "1.5 MiB".
        return bytes < MiB ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / (1.0 * MiB):0.0} MiB";
    }
}
