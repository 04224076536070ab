/*
 * Runs the startup health checks, decides whether a write may go ahead given the free space left
 * on disk, and keeps the display names and tones of two AI roles and one owner. 調べる loads the
 * folder and server settings, falling back to empty ones when loading throws, and turns each check
 * into one status row. NwsFreeSpaceGuard asks a probe, by default the OS drive query, for the
 * available bytes and compares what would remain after the write with a GB floor. NwsNames reads
 * and writes 呼び名.json and keeps one loaded copy per app name in static fields, which Save and
 * Forget clear. NwsTone turns a phrase key and a tone into text, falling back to Polite for an
 * unknown tone and to the key itself for an unknown key.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AltaRo
{
    /// <summary>
    /// 使い始めるときに「いま何ができていて、何が足りないか」を調べる道具。
    /// 資料フォルダ・バックアップ・ディスクの空き・NWSサーバーを順に見て、状態を並べて返す。
    /// </summary>
    public static class NwsHealth
    {
        /// <summary>NWSサーバーの返事を待つ長さ（既定3秒）。</summary>
        public static TimeSpan 待つ時間 { get; set; } = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Status levels: よい means fine, 気をつける is a warning, and わるい means something must be set up
        /// or repaired.
        /// </summary>
        public enum 印 { よい, 気をつける, わるい }

        /// <summary>
        /// One result row: the label shown to the user, its level, and the detail text, which is a
        /// path, a date summary or a ★-marked instruction.
        /// </summary>
        public sealed record 状態(string 名前, 印 しるし, string 中身);

        /// <summary>資料フォルダ・バックアップ・ディスクの空き・NWSサーバーを調べて並べる。</summary>
        public static IReadOnlyList<状態> 調べる(string appName)
        {
            // Rows are added in a fixed order (folder, backup, free space, server), so the list
            // always holds four entries.
            var 状態 = new List<状態>();

            NwsFolders folders;
            // An exception of any kind during loading gives an empty settings object, so the
            // checks below report "not set" instead of the load error.
            try { folders = NwsFolders.Load(appName); }
            // 設定を読めないときは、空の設定のまま調べる。
            catch (Exception) { folders = new NwsFolders(); }

            NwsSettings settings;
            try { settings = NwsSettings.Load(appName); }
            catch (Exception) { settings = new NwsSettings(); }

            // Each helper catches its own exceptions and returns a row, so one failing check does
            // not hide the others.
            状態.Add(資料フォルダ(folders));
            状態.Add(バックアップ(folders));
            状態.Add(空き(folders));
            状態.Add(サーバー(settings));

            return 状態;
        }

        private static 状態 資料フォルダ(NwsFolders folders)
        {
            // A blank or whitespace-only path counts as "not decided" and is reported before the
            // file system is touched.
            if (string.IsNullOrWhiteSpace(folders.MainFolder))
                return new 状態("資料フォルダ", 印.わるい, "★決まっていません。まず決めてください");

            try
            {
                // Directory.Exists returns false for invalid or inaccessible paths instead of
                // throwing; the catch below covers anything else that throws.
                return Directory.Exists(folders.MainFolder)
                    ? new 状態("資料フォルダ", 印.よい, folders.MainFolder)
                    : new 状態("資料フォルダ", 印.わるい, $"★見つかりません（{folders.MainFolder}）");
            }
            catch (Exception)
            {
                return new 状態("資料フォルダ", 印.わるい, "★見に行けませんでした");
            }
        }

        private static 状態 バックアップ(NwsFolders folders)
        {
            if (string.IsNullOrWhiteSpace(folders.BackupFolder))
                return new 状態("バックアップ", 印.わるい, "★決まっていません。★このままだと、資料が消えたときに戻せません");

            try
            {
                if (!Directory.Exists(folders.BackupFolder))
                    return new 状態("バックアップ", 印.わるい, $"★見つかりません（{folders.BackupFolder}）");

                // Each subfolder of the backup folder counts as one generation, and sorting newest
                // first puts the latest backup at index 0.
                var 一覧 = Directory.EnumerateDirectories(folders.BackupFolder)
                    .Select(x => new DirectoryInfo(x)).OrderByDescending(x => x.LastWriteTime).ToList();

                // A backup folder that exists but has no subfolders is reported as never backed
                // up, with the same level as a missing folder.
                if (一覧.Count == 0)
                    return new 状態("バックアップ", 印.わるい, "★一度も取られていません");

                var 最後 = 一覧[0].LastWriteTime;
                // The cast truncates toward zero, so a backup 6.9 days old gives 6 and stays よい,
                // while 7.0 days or more gives a warning.
                var 古さ = (int)(DateTime.Now - 最後).TotalDays;
                return 古さ >= 7
                    ? new 状態("バックアップ", 印.気をつける, $"★最後に取ったのは {最後:yyyy-MM-dd}（{古さ}日前）。{一覧.Count}世代")
                    : new 状態("バックアップ", 印.よい, $"最後 {最後:yyyy-MM-dd}（{一覧.Count}世代）");
            }
            catch (Exception)
            {
                return new 状態("バックアップ", 印.わるい, "★見に行けませんでした");
            }
        }

        private static 状態 空き(NwsFolders folders)
        {
            try
            {
                // CheckFreeSpace returns null when there is enough space; otherwise its text is
                // shown as the detail.
                var maybeNg = folders.CheckFreeSpace();
                return maybeNg == null
                    ? new 状態("ディスクの空き", 印.よい, "足りています")
                    : new 状態("ディスクの空き", 印.わるい, maybeNg);
            }
            catch (Exception)
            {
                // Failing to measure only raises a warning, just as the guard below keeps saving
                // when it cannot measure.
                return new 状態("ディスクの空き", 印.気をつける, "見られませんでした");
            }
        }

        private static 状態 サーバー(NwsSettings settings)
        {
            // A null, empty or whitespace URL means no server is configured; this is a warning,
            // because only the AI features depend on the server.
            var url = (settings.ServerUrl ?? "").Trim();
            if (url.Length == 0)
                return new 状態("NWSサーバー", 印.気をつける, "住所が決まっていません（AIの機能だけ使えません）");

            try
            {
                // A new client is used for each check, and the timeout makes a slow server throw
                // into the catch below.
                using var http = new HttpClient { Timeout = 待つ時間 };
                // Blocks until any response arrives or the timeout runs out; the status code is
                // not read, so only the fact that the server answered is tested.
                using var 応答 = http.GetAsync(url).GetAwaiter().GetResult();
                return new 状態("NWSサーバー", 印.よい, $"つながります（{url}）");
            }
            catch (Exception)
            {
                // Covers refused connections, timeouts and URLs that GetAsync rejects, such as
                // relative or malformed ones.
                return new 状態("NWSサーバー", 印.気をつける, $"いまつながりません（{url}）。★台帳・保存・編集は、いままでどおり使えます");
            }
        }
    }

    /// <summary>書き込み先のドライブの空きを、OSに聞いて測る。</summary>
    public sealed class NwsDriveFreeSpaceProbe : INwsFreeSpaceProbe
    {
        public long GetAvailableBytes(string destinationPath)
        {
            // GetFullPath resolves a relative path against the current directory before the root
            // is taken, and a null root becomes an IOException that the guard catches.
            var root = Path.GetPathRoot(Path.GetFullPath(destinationPath))
                ?? throw new IOException("書き込み先のドライブが見つかりません。");
            // AvailableFreeSpace is the space available to the current user, which can be less
            // than the drive's total free space when quotas apply.
            return new DriveInfo(root).AvailableFreeSpace;
        }
    }

    /// <summary>
    /// ディスクの空きを見て、足りなければ書かない。
    /// </summary>
    public sealed class NwsFreeSpaceGuard
    {
        /// <summary>
        /// One GB here is 1024³ bytes, both for the floor and for the displayed value.
        /// </summary>
        private const double BytesPerGb = 1024.0 * 1024.0 * 1024.0;
        private readonly INwsFreeSpaceProbe _probe;

        /// <summary>
        /// Passing a probe replaces the OS query; passing null uses the drive probe.
        /// </summary>
        public NwsFreeSpaceGuard(INwsFreeSpaceProbe? probe = null)
        {
            _probe = probe ?? new NwsDriveFreeSpaceProbe();
        }

        /// <param name="destinationPath">書き込もうとしているフォルダの中のファイルか、その祖先。</param>
        /// <param name="bytesToWrite">これから書く分のおよその大きさ。</param>
        public NwsFreeSpaceResult CanWrite(string destinationPath, long bytesToWrite, NwsFolders settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            // A negative size is rejected before anything is measured; zero is allowed and only
            // compares the current free space with the floor.
            if (bytesToWrite < 0) throw new ArgumentOutOfRangeException(nameof(bytesToWrite));

            // A negative setting is clamped to 0, and a floor of 0 turns the check off.
            var minGb = Math.Max(0, settings.FreeSpaceWarningGb);

            try
            {
                var free = _probe.GetAvailableBytes(destinationPath);
                // freeGb appears only in the message; the decision below works in bytes.
                var freeGb = free / BytesPerGb;

                // 書いたあとに残る空きが、下限を割らないか。下限0は測らない。
                var after = free - bytesToWrite;
                // Example: with a 10 GB floor, 12 GB free and 3 GB to write, 9 GB would remain,
                // which is below 10×1024³ bytes, so ok is false. With a floor of 0, every write
                // passes.
                var ok = minGb == 0 || after >= (long)minGb * BytesPerGb;

                var message = ok
                    ? $"書き込めます（残り {freeGb:F1}GB ／ 下限 {minGb}GB）。"
                    : $"空きが少なくなっています（残り {freeGb:F1}GB ／ 下限 {minGb}GB）。保存を止めました。いらないファイルを移すか、管理者へご連絡ください。";

                // Message is already worded for the user, in both the allowed and the refused
                // case.
                return new NwsFreeSpaceResult(CanWrite: ok, FreeGb: freeGb, MinimumGb: minGb, Message: message);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // 測れないことで、書けていた仕事を止めない。止めるのは、足りないと本当に分かったときだけ。
                return new NwsFreeSpaceResult(
                    CanWrite: true,
                    FreeGb: null,
                    MinimumGb: minGb,
                    Message: $"空きを測れませんでした。保存は止めません（下限 {minGb}GB）。");
            }
        }
    }

    /// <param name="CanWrite">書いてよいか。</param>
    /// <param name="FreeGb">残っている空き。測れなかったら <c>null</c>。</param>
    /// <param name="MinimumGb">いま守ろうとしている下限。<c>0</c> は測らない。</param>
    /// <param name="Message">そのまま見せてよい文。</param>
    public sealed record NwsFreeSpaceResult(bool CanWrite, double? FreeGb, int MinimumGb, string Message);

    /// <summary>AIひとり分の名前・肩書・応対の仕方・顔。</summary>
    public sealed class AiProfile
    {
        /// <summary>名前。</summary>
        [JsonPropertyName("名前")]
        public string Name { get; set; } = "";

        /// <summary>肩書。</summary>
        [JsonPropertyName("肩書")]
        public string Title { get; set; } = "";

        /// <summary>応対の仕方。</summary>
        [JsonPropertyName("対応の仕方")]
        public string Tone { get; set; } = "ていねい";

        /// <summary>顔にしたい画像のパス。</summary>
        [JsonPropertyName("顔の画像")]
        public string FacePath { get; set; } = "";

        /// <summary>顔を作るための言葉。</summary>
        [JsonPropertyName("顔の注文")]
        public string FacePrompt { get; set; } = "";
        /// <summary>
        /// Shows the name with its title in full-width parentheses, e.g. "AIエージェント1（開発リーダー）", or
        /// the bare name when the title is empty.
        /// </summary>
        public string Display => Title.Length == 0 ? Name : Name + "（" + Title + "）";

        /// <summary>顔が用意できない間に出す頭文字。名前が空なら「?」を出す。</summary>
        public string Initial => Name.Length == 0 ? "?" : Name.Substring(0, 1);

        /// <summary>編集のやり直し用に、別の箱を作る。</summary>
        public AiProfile Copy() => new AiProfile
        {
            Name = Name,
            Title = Title,
            Tone = Tone,
            FacePath = FacePath,
            FacePrompt = FacePrompt,
        };
    }

    /// <summary>AIの応対の仕方と、その言い方の表。</summary>
    public static class NwsTone
    {
        /// <summary>
        /// Tones are stored in the JSON as these strings and compared exactly, so a stored value
        /// must match one of them character for character.
        /// </summary>
        public const string Friendly = "フレンドリー";
        public const string Polite = "ていねい";
        public const string Boss = "上司らしく";
        public const string Short = "簡潔";

        /// <summary>選べる応対の仕方。</summary>
        public static readonly string[] All = { Friendly, Polite, Boss, Short };

        /// <summary>
        /// Null, or any string not exactly equal to one of the four, is invalid.
        /// </summary>
        public static bool IsValid(string? tone) => tone != null && All.Contains(tone);

        /// <summary><paramref name="key"/> の文を、<paramref name="tone"/> の言い方に直す。</summary>
        public static string Say(string tone, string key)
        {
            // An unknown key comes back unchanged, so a missing phrase shows up as its key instead
            // of failing.
            if (!Words.TryGetValue(key, out var set)) return key;
            // An invalid tone is first replaced by Polite; e.g. Say("乱暴", "代行しました") returns the
            // Polite text.
            return set.TryGetValue(Fix(tone), out var s) ? s : key;
        }

        private static string Fix(string tone) => IsValid(tone) ? tone : Polite;

        /// <summary>文の鍵ごとの、応対の仕方別の言い方。</summary>
        public static readonly Dictionary<string, Dictionary<string, string>> Words = new()
        {
            ["未返信がたまった"] = new()
            {
                [Friendly] = "未回答が {0}件 たまってるよ。手伝おうか？",
                [Polite] = "未回答が {0}件 たまっています。お手伝いしましょうか。",
                [Boss] = "未回答が {0}件 ある。今日中に片付けよう。",
                [Short] = "未回答 {0}件。",
            },
            ["代行しましょうか"] = new()
            {
                [Friendly] = "こっちで下書きしておこうか？",
                [Polite] = "代わりに下書きをご用意しましょうか。",
                [Boss] = "下書きを用意した。目を通してくれ。",
                [Short] = "下書きを作る？",
            },
            ["代行しました"] = new()
            {
                [Friendly] = "こっちで書いておいたよ。",
                [Polite] = "代わりに書かせていただきました。",
                [Boss] = "代わりに返しておいた。",
                [Short] = "代行済み。",
            },
            ["日程の提案"] = new()
            {
                [Friendly] = "{0} なら空いてるよ。こっちはどう？",
                [Polite] = "{0} が空いています。こちらへ移せませんか。",
                [Boss] = "{0} が空いている。移せるか。",
                [Short] = "{0} が空き。",
            },
            ["間に合わない"] = new()
            {
                [Friendly] = "その日だと期限に間に合わないかも。",
                [Polite] = "その対応日では、期限に間に合いません。",
                [Boss] = "その日では期限に間に合わない。前倒しを。",
                [Short] = "期限超過。",
            },
            ["助けが要る"] = new()
            {
                [Friendly] = "手が回ってないみたい。誰か手伝える？",
                [Polite] = "手が回っていないようです。どなたか対応できますか。",
                [Boss] = "手が足りていない。誰か入ってくれ。",
                [Short] = "応援求む。",
            },
        };
    }

    /// <summary>
    /// 表に出す呼び名（AI主・AI副・決める人）。呼び名.json に保存する。
    /// </summary>
    public sealed class NwsNames
    {
        /// <summary>
        /// Resolved per app name through NwsPaths.SharedFile by Load and Save.
        /// </summary>
        public const string FileName = "呼び名.json";

        public const string DefaultPrimary = "AIエージェント1";
        public const string DefaultSecondary = "AIエージェント2";
        public const string DefaultOwner = "管理者";

        /// <summary>古い既定の呼び名。</summary>
        internal const string 旧Primary = "キング";
        /// <summary>
        /// The old names are still recognised by Normalize and IsAiName and are mapped to the
        /// current names.
        /// </summary>
        internal const string 旧Secondary = "エース";
        internal const string 旧Owner = "ボス";

        /// <summary>名前の長さの上限（文字数）。</summary>
        public const int MaxLength = 12;

        /// <summary>直前に読んだ1件。</summary>
        private static NwsNames? cached;
        /// <summary>
        /// cached and cachedApp form a one-entry cache keyed by app name; asking for a different
        /// app name reloads and replaces the entry.
        /// </summary>
        private static string? cachedApp;

        /// <summary>知らない項目を、消さずに持ち越す。</summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? AdditionalData { get; set; }

        /// <summary>
        /// Primary and Secondary read and write the profile names directly; JsonIgnore keeps them
        /// out of the file, so each name is stored only inside its profile.
        /// </summary>
        [JsonIgnore]
        public string Primary
        {
            get => PrimaryProfile.Name;
            set => PrimaryProfile.Name = value;
        }

        [JsonIgnore]
        public string Secondary
        {
            get => SecondaryProfile.Name;
            set => SecondaryProfile.Name = value;
        }

        /// <summary>
        /// These initial values remain when the key is absent from the JSON; a JSON null is
        /// repaired later by FillBlanks.
        /// </summary>
        [JsonPropertyName("AI主")]
        public AiProfile PrimaryProfile { get; set; } = new AiProfile
            { Name = DefaultPrimary, Title = "開発リーダー" };

        [JsonPropertyName("AI副")]
        public AiProfile SecondaryProfile { get; set; } = new AiProfile
        { Name = DefaultSecondary, Title = "開発担当" };

        [JsonPropertyName("決める人")]
        public string Owner { get; set; } = "管理者";

        /// <summary>いま使う呼び名。同じアプリなら覚えた1件を返す。</summary>
        public static NwsNames Current(string appName)
        {
            // Returns the same instance on repeated calls, so changes made to it without Save are
            // seen by every caller until Forget runs.
            if (cached != null && cachedApp == appName) return cached;
            cachedApp = appName;
            // Load can write the default file, so the first call for an app may create 呼び名.json.
            return (cached = Load(appName));
        }

        /// <summary>覚えている1件を捨て、次は読み直す。</summary>
        public static void Forget() { cached = null; cachedApp = null; }

        /// <summary>呼び名.jsonを読む。無ければ既定で書いて、それを返す。</summary>
        public static NwsNames Load(string appName)
        {
            var path = NwsPaths.SharedFile(appName, FileName);
            // When the file is missing, the defaults are saved and returned; an error while
            // writing is not caught here.
            if (!File.Exists(path))
            {
                var dflt = new NwsNames();
                dflt.Save(appName);
                return dflt;
            }
            // Only malformed JSON is caught; an error while reading the file still propagates.
            try
            {
                // A file containing the literal null deserializes to null and is replaced with
                // defaults.
                var n = JsonSerializer.Deserialize<NwsNames>(File.ReadAllText(path)) ?? new NwsNames();
                // Repairs the values in memory only; the file on disk is rewritten only by Save.
                n.FillBlanks();
                return n;
            }
            catch (JsonException)
            {
                // 読めない（書きかけ・手で壊した）なら、起動を止めない。既定で動く。
                return new NwsNames();
            }
        }

        public void Save(string appName)
        {
            // Repairs the values first, so the file holds trimmed, non-blank names and valid
            // tones.
            FillBlanks();
            File.WriteAllText(NwsPaths.SharedFile(appName, FileName), JsonSerializer.Serialize(this, WriteOptions));
            // Clears the cache so that the next Current call reads the file just written.
            Forget();      // 次の読みから、新しい呼び名を取る。
        }

        /// <summary>空の値や決まりにない応対の仕方を、既定で埋める。</summary>
        private void FillBlanks()
        {
            // A profile becomes null when the JSON holds null for it.
            if (PrimaryProfile == null) PrimaryProfile = new AiProfile();
            if (SecondaryProfile == null) SecondaryProfile = new AiProfile();
            if (string.IsNullOrWhiteSpace(PrimaryProfile.Name)) PrimaryProfile.Name = DefaultPrimary;
            if (string.IsNullOrWhiteSpace(SecondaryProfile.Name)) SecondaryProfile.Name = DefaultSecondary;
            if (string.IsNullOrWhiteSpace(Owner)) Owner = DefaultOwner;
            // Blank names get their defaults before the trimming below, so a name made only of
            // spaces becomes the default and never ends up empty.
            if (!NwsTone.IsValid(PrimaryProfile.Tone)) PrimaryProfile.Tone = NwsTone.Polite;
            if (!NwsTone.IsValid(SecondaryProfile.Tone)) SecondaryProfile.Tone = NwsTone.Polite;
            PrimaryProfile.Name = PrimaryProfile.Name.Trim();
            SecondaryProfile.Name = SecondaryProfile.Name.Trim();
            Owner = Owner.Trim();
        }

        /// <summary>呼び名を確かめ、直すところを並べて返す。</summary>
        public List<string> Check()
        {
            // ★ marks items that must be corrected, △ marks a face image that cannot be found.
            var 語 = new List<string>();

            // The null-conditional access lets a null profile count as a blank name instead of
            // throwing.
            var 項目 = new[]
            {
                ("AI（主）", PrimaryProfile?.Name),
                ("AI（副）", SecondaryProfile?.Name),
                ("決める人", Owner),
            };
            foreach (var (名前, 値) in 項目)
            {
                if (string.IsNullOrWhiteSpace(値))
                {
                    語.Add($"★{名前}の名前を入れてください。");
                    continue;
                }
                // Length counts UTF-16 units after trimming: 12 kanji fit, 13 do not, and a
                // character outside the BMP counts as two.
                var 幅 = 値.Trim().Length;
                if (幅 > MaxLength)
                    語.Add($"★{名前}の名前が長すぎます（{MaxLength}文字まで）。画面に入りません。");
            }

            // Null profiles are skipped here because they have already been reported as blank
            // names above.
            foreach (var (ラベル, プロフィール) in new[]
            {
                ("AI（主）", PrimaryProfile),
                ("AI（副）", SecondaryProfile),
            })
            {
                if (プロフィール == null) continue;
                if (!NwsTone.IsValid(プロフィール.Tone))
                    語.Add($"★{ラベル}の対応の仕方が、決まりの中にありません（{プロフィール.Tone}）。" +
                          $"選べるのは {string.Join("・", NwsTone.All)} です。");
                // An empty FacePath means no image has been chosen and is not reported.
                if (プロフィール.FacePath.Length > 0 && !File.Exists(プロフィール.FacePath))
                    語.Add($"△{ラベル}の顔の画像が見つかりません（{プロフィール.FacePath}）。");
            }

            // Blank names are left out, so two blank entries are not reported as duplicates.
            var names = new[] { PrimaryProfile?.Name?.Trim(), SecondaryProfile?.Name?.Trim(), Owner?.Trim() }
                .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            // Comparison ignores case, so "Ai" and "AI" clash; e.g. three names with one clash
            // give 2 distinct against 3 names, and the message is added once.
            var distinct = names.Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (distinct != names.Count)
                語.Add("★同じ名前を2つに付けないでください。誰の発言か分からなくなります。");

            return 語;
        }

        /// <summary>文の中の {AI主}・{AI副}・{決める人} を、いまの呼び名に置き換える。</summary>
        public string Apply(string text)
        {
            // Null gives "", and an empty string comes back unchanged.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return text.Replace("{AI主}", PrimaryProfile.Name)
                       .Replace("{AI副}", SecondaryProfile.Name)
                       .Replace("{決める人}", Owner);
        }

        /// <summary>AI主の応対の仕方で、<paramref name="key"/> の文を返す。</summary>
        public string SayPrimary(string key, params object[] values)
        {
            // Takes the phrase in the primary profile's tone, fills in the name placeholders, then
            // fills the {0} slots; e.g. SayPrimary("未返信がたまった", 5) with the Short tone gives "未回答
            // 5件。".
            var text = Apply(NwsTone.Say(PrimaryProfile.Tone, key));
            // Without values, string.Format is not called, so a "{0}" in the text stays as it is.
            return values.Length == 0 ? text : string.Format(text, values);
        }

        /// <summary>保存された名前が既定や古い呼び名なら、いまの呼び名に直す。</summary>
        public string Normalize(string storedName)
        {
            // Input is trimmed and compared exactly; a name that matches nothing comes back
            // trimmed.
            var s = (storedName ?? "").Trim();
            if (s.Length == 0) return "";
            if (string.Equals(s, DefaultPrimary, StringComparison.Ordinal)) return PrimaryProfile.Name;
            if (string.Equals(s, DefaultSecondary, StringComparison.Ordinal)) return SecondaryProfile.Name;
            if (string.Equals(s, DefaultOwner, StringComparison.Ordinal)) return Owner;
            // E.g. a stored "キング" becomes the current PrimaryProfile.Name.
            if (string.Equals(s, 旧Primary, StringComparison.Ordinal)) return PrimaryProfile.Name;
            if (string.Equals(s, 旧Secondary, StringComparison.Ordinal)) return SecondaryProfile.Name;
            if (string.Equals(s, 旧Owner, StringComparison.Ordinal)) return Owner;
            return s;
        }

        /// <summary>いまの呼び名の3つ。</summary>
        public IReadOnlyList<string> All()
            => [PrimaryProfile.Name, SecondaryProfile.Name, Owner];

        /// <summary>その名前がAIのもの（いまの呼び名・既定・古い呼び名）か。</summary>
        public static bool IsAiName(string? name, string appName = "共通")
        {
            var n = (name ?? "").Trim();
            if (n.Length == 0) return false;
            NwsNames names;
            // If loading fails, defaults are used, so the default and old names still match.
            try { names = Current(appName); } catch (Exception) { names = new NwsNames(); }
            // Only the two AI profile names, their defaults and their old names count; the owner's
            // name never does.
            if (string.Equals(n, names.PrimaryProfile.Name, StringComparison.Ordinal)) return true;
            if (string.Equals(n, names.SecondaryProfile.Name, StringComparison.Ordinal)) return true;
            return string.Equals(n, DefaultPrimary, StringComparison.Ordinal)
                || string.Equals(n, DefaultSecondary, StringComparison.Ordinal)
                || string.Equals(n, 旧Primary, StringComparison.Ordinal)
                || string.Equals(n, 旧Secondary, StringComparison.Ordinal);
        }

        /// <summary>
        /// Used only by Save.
        /// </summary>
        private static readonly JsonSerializerOptions WriteOptions = new()
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
    }
}
