/*
 * Gathers OS, CPU, memory and disk readings into a PcReadout, runs a timed list, search, write and
 * read sample inside a per-run temporary folder, and turns both results into a grade and a
 * next-step message. PcProbe.Read fills each reading on its own, so one failed probe leaves the
 * others intact. SafeSample.RunCore creates a GUID-named run folder holding a marker file, and
 * TryCleanOwnedRun deletes only folders that match that exact marker and content layout;
 * RecoverResidualRuns applies the same check to leftover folders. TrialGuidance.For depends on
 * PerformanceGrade.Evaluate's text prefixes and on SampleResult's code strings, so all three must
 * change together.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace A12.PcDiagnostic
{
    public static class PcProbe
    {
        private struct MemoryStatus
        {
            public uint Length, Load;
            public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile;
            public ulong TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
        }

        /// <summary>
        /// Matches RTL_OSVERSIONINFOW; with CharSet.Unicode the ByValTStr field is 128 wide
        /// characters, and Size must be set before RtlGetVersion is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfo
        {
            public int Size, Major, Minor, Build, Platform;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string ServicePack;
        }

        /// <summary>
        /// Returns an NTSTATUS value where zero means success, and reports the real OS version
        /// rather than a compatibility-adjusted one.
        /// </summary>
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern int RtlGetVersion(ref OsVersionInfo version);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        /// <summary>
        /// Converts MiB to GB text with one decimal, e.g. 16384 becomes "16.0 GB"; a null input
        /// yields the unconfirmed wording.
        /// </summary>
        internal static string Gb(long? mib)
        {
            return mib == null ? "未確認" : ((mib.Value / 1024.0).ToString("F1") + " GB");
        }

        /// <summary>
        /// Each probe sits in its own try block; on failure only the display text gets a reason
        /// string, and the numeric fields from that block are left unassigned, which Evaluate later
        /// treats as missing measurements.
        /// </summary>
        public static PcReadout Read()
        {
            PcReadout result = new PcReadout();
            try
            {
                OsVersionInfo os = new OsVersionInfo();
                os.Size = Marshal.SizeOf(typeof(OsVersionInfo));
                if (RtlGetVersion(ref os) != 0)
                {
                    throw new InvalidOperationException("OS版を取得できません");
                }
                // Both UnknownReason and DescribeWindows' fallback text begin with 未確認, which
                // TrialGuidance.For tests to detect an unknown OS.
                result.Os = DescribeWindows(os.Major, os.Minor, os.Build);
                result.DiagnosticSupported = SupportsDiagnostic(os.Major, os.Minor);
                result.AppOsSupported = SupportsApps(os.Major);
            }
            catch (Exception ex)
            {
                result.Os = UnknownReason(ex);
            }

            try
            {
                result.Architecture = Environment.Is64BitOperatingSystem ? "64 bit OS" : "32 bit OS";
            }
            catch (Exception ex)
            {
                result.Architecture = UnknownReason(ex);
            }

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    string cpu = key == null ? null : key.GetValue("ProcessorNameString") as string;
                    // The core count is assigned inside the registry block, so it is lost if
                    // opening the key throws; a missing key still records the count, with
                    // placeholder CPU text.
                    result.LogicalCores = Environment.ProcessorCount;
                    result.Cpu = (string.IsNullOrWhiteSpace(cpu) ? "型番未確認（CPU名を取得できません）" : cpu.Trim()) + " / " + result.LogicalCores + " 論理コア";
                }
            }
            catch (Exception ex)
            {
                result.Cpu = UnknownReason(ex);
            }

            try
            {
                MemoryStatus status = new MemoryStatus();
                status.Length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
                if (!GlobalMemoryStatusEx(ref status))
                {
                    throw new InvalidOperationException("メモリを取得できません");
                }
                // Integer division truncates to whole MiB, e.g. 17,179,869,184 bytes gives 16384.
                result.TotalMemoryMiB = (long)(status.TotalPhysical / (1024UL * 1024UL));
                result.AvailableMemoryMiB = (long)(status.AvailablePhysical / (1024UL * 1024UL));
                result.Memory = Gb(result.TotalMemoryMiB) + "（現在の空き " + Gb(result.AvailableMemoryMiB) + "）";
            }
            catch (Exception ex)
            {
                result.Memory = UnknownReason(ex);
            }

            try
            {
                // Uses the root of the system folder, e.g. C:\Windows\system32 gives C:\; this
                // free space is only shown, not stored for grading.
                string drive = Path.GetPathRoot(Environment.SystemDirectory);
                if (string.IsNullOrEmpty(drive))
                {
                    throw new InvalidOperationException("ドライブを特定できません");
                }
                result.Disk = Gb(new DriveInfo(drive).AvailableFreeSpace / (1024L * 1024L));
            }
            catch (Exception ex)
            {
                result.Disk = UnknownReason(ex);
            }

            try
            {
                // The temp drive is measured separately because the sample writes under the temp
                // path; SampleDiskFreeMiB is the value Evaluate grades.
                string root = Path.GetPathRoot(Path.GetTempPath());
                if (string.IsNullOrEmpty(root))
                {
                    throw new InvalidOperationException("一時保存先を特定できません");
                }
                result.SampleDiskFreeMiB = new DriveInfo(root).AvailableFreeSpace / (1024L * 1024L);
                result.SampleStorage = root + "（空き " + Gb(result.SampleDiskFreeMiB) + "）";
            }
            catch (Exception ex)
            {
                result.SampleStorage = UnknownReason(ex);
            }
            return result;
        }

        private static string UnknownReason(Exception ex)
        {
            return ex is UnauthorizedAccessException ? "未確認（情報を読む権限がありません）" : "未確認（情報を取得できませんでした）";
        }

        /// <summary>
        /// Windows 10 and 11 both report major 10, so a build of 22000 or more separates them; e.g.
        /// (10, 0, 22631) gives "Windows 11 (build 22631)" and (6, 3, 9600) gives "Windows 8.1
        /// (build 9600)".
        /// </summary>
        public static string DescribeWindows(int major, int minor, int build)
        {
            string name;
            if (major == 6 && minor == 3)
            {
                name = "Windows 8.1";
            }
            else if (major == 6 && minor == 2)
            {
                name = "Windows 8.0（対応範囲外）";
            }
            else if (major == 6 && minor == 1)
            {
                name = "Windows 7（対応範囲外）";
            }
            else if (major == 6 && minor == 0)
            {
                name = "Windows Vista（対応範囲外）";
            }
            else if (major == 5)
            {
                name = "Windows XP（対応範囲外）";
            }
            else if (major == 10 && build >= 22000)
            {
                name = "Windows 11";
            }
            else if (major == 10)
            {
                name = "Windows 10";
            }
            else
            {
                name = "未確認（Windows Version " + major + "." + minor + "." + build + "）";
            }
            return name + " (build " + build + ")";
        }

        /// <summary>
        /// The diagnostic accepts 8.1 and major 10, while SupportsApps accepts only major 10, so an
        /// 8.1 machine can be diagnosed yet is still refused by TrialGuidance.
        /// </summary>
        public static bool SupportsDiagnostic(int major, int minor)
        {
            return major == 10 || (major == 6 && minor == 3);
        }

        public static bool SupportsApps(int major)
        {
            return major == 10;
        }
    }

    public static class PerformanceGrade
    {
        /// <summary>
        /// Checks run in order: OS support, then whether a sample exists, then whether it
        /// completed, then whether all four measurements are present; only then is a grade
        /// computed. TrialGuidance.For matches the leading phrases of these results, so rewording
        /// them changes its branches.
        /// </summary>
        public static string Evaluate(PcReadout pc, SampleResult sample)
        {
            if (!pc.DiagnosticSupported)
            {
                return "PC性能：対象外です。OS条件をご確認ください。";
            }
            if (sample == null)
            {
                return "PC性能：動作確認が未実施です。確認を行うと結果を表示します。";
            }
            if (sample.Code != "完了")
            {
                return "PC性能：保留です（" + SampleResult.CodeReason(sample.Code) + "）。動作確認ができなかっただけでは、ご利用不可とは判定しません。";
            }
            if (!pc.LogicalCores.HasValue || !pc.TotalMemoryMiB.HasValue || !pc.AvailableMemoryMiB.HasValue || !pc.SampleDiskFreeMiB.HasValue)
            {
                return "PC性能：確認できていません。必要な測定値が不足しています。ご利用不可とは判定しません。";
            }
            int cores = pc.LogicalCores.Value;
            long total = pc.TotalMemoryMiB.Value;
            long available = pc.AvailableMemoryMiB.Value;
            long free = pc.SampleDiskFreeMiB.Value;
            double elapsed = sample.ElapsedMs;
            // Thresholds are in MiB and milliseconds, and every condition of a tier must hold.
            // Example: 8 cores, 16384 total, 3000 available, 50000 free, 120 ms fails A on
            // available memory (below 4096) but meets B.
            string grade = cores >= 8 && total >= 16L * 1024 && available >= 4L * 1024 && free >= 20L * 1024 && elapsed <= 250 ? "A"
                : (cores >= 4 && total >= 8L * 1024 && available >= 2L * 1024 && free >= 10L * 1024 && elapsed <= 1000 ? "B"
                : (cores >= 2 && total >= 4L * 1024 && available >= 1024 && free >= 5L * 1024 && elapsed <= 3000 ? "C" : "D"));
            // B and C produce the same wording; only A and D are told apart in the text.
            string text = grade == "D" ? "注意が必要" : (grade == "A" ? "十分" : "標準的");
            return "PC性能：" + text + "です（処理性能・メモリ・空き容量・動作時間から判定）。"
                + (grade == "D" ? "注意点をご確認のうえ、ご利用になるかはお客様がご判断ください。" : "実際のアプリでの動作を保証するものではありません。");
        }
    }

    public sealed class SampleResult
    {
        /// <summary>
        /// Codes used across the file are 完了, 中止, 失敗, X and 要対応, compared as exact strings; X is
        /// the default for a run that never started.
        /// </summary>
        public string Code { get; set; } = "X";
        public string Reason { get; set; } = "未実施";
        public double ElapsedMs { get; set; }
        public double ListMs { get; set; }
        public double SearchMs { get; set; }
        public double WriteMs { get; set; }
        public double ReadMs { get; set; }
        public string ResidualPath { get; set; }

        /// <summary>
        /// Any code not listed, including 完了 and 要対応, falls through to the "not finished" wording.
        /// </summary>
        public static string CodeReason(string code)
        {
            if (code == "失敗")
            {
                return "動作確認が途中で止まったため";
            }
            if (code == "中止")
            {
                return "動作確認を中止したため";
            }
            if (code == "X")
            {
                return "動作確認を実施できなかったため";
            }
            return "動作確認が終わっていないため";
        }

        /// <summary>
        /// Unlisted codes such as 要対応 are returned unchanged.
        /// </summary>
        public static string CodeWord(string code)
        {
            if (code == "完了")
            {
                return "完了しました";
            }
            if (code == "中止")
            {
                return "中止しました";
            }
            if (code == "失敗")
            {
                return "途中で止まりました";
            }
            if (code == "X")
            {
                return "実施できませんでした";
            }
            return code;
        }

        /// <summary>
        /// The per-step breakdown is shown only for 完了, and the leftover-folder line whenever
        /// ResidualPath is set, whatever the code.
        /// </summary>
        public string ToDisplay()
        {
            return "動作確認：" + CodeWord(Code) + "。" + Reason
                + "\n所要時間（合計）: " + ElapsedMs.ToString("F3") + " ミリ秒"
                + (Code == "完了" ? "\n内訳：一覧生成 " + ListMs.ToString("F3") + " ミリ秒／検索 " + SearchMs.ToString("F3") + " ミリ秒／一時保存 " + WriteMs.ToString("F3") + " ミリ秒／再読込 " + ReadMs.ToString("F3") + " ミリ秒" : "")
                + (ResidualPath == null ? "" : "\n一時ファイルの片付けが終わっていません。場所：" + ResidualPath);
        }
    }

    public static class SafeSample
    {
        public static SampleResult Run(System.Threading.CancellationToken token)
        {
            return RunCore(token, null, false, false, null);
        }

        /// <summary>
        /// The test parameters replace the free-space reading, inject a failure, leave an extra
        /// file, redirect the root folder, or run callbacks after the write and before the marker;
        /// Run passes none of them.
        /// </summary>
        internal static SampleResult RunCore(System.Threading.CancellationToken token, long? testAvailableBytes, bool testFailAfterStart, bool testLeaveUnknownFile, string testRoot, Action<string> testAfterWrite = null, Action testBeforeMarker = null)
        {
            SampleResult result = new SampleResult();
            string runDir = null, root = null;
            // started decides whether a failure is reported as 中止 or 失敗 rather than X;
            // ownedRunCreated limits cleanup to a folder this call created.
            bool started = false, ownedRunCreated = false;
            System.Threading.Thread thread = System.Threading.Thread.CurrentThread;
            System.Threading.ThreadPriority originalPriority = thread.Priority;
            try
            {
                token.ThrowIfCancellationRequested();
                string tempRoot = Path.GetTempPath();
                root = testRoot ?? Path.Combine(tempRoot, "IXVOFEN-A12-Sample");
                // Free space is always read from the temp path's drive, even when testRoot points
                // elsewhere, unless testAvailableBytes overrides it.
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(tempRoot));
                string preflight = CheckPreflight(testAvailableBytes.HasValue ? testAvailableBytes.Value : drive.AvailableFreeSpace);
                if (preflight != null)
                {
                    return X(preflight);
                }
                // A root that is a junction or symbolic link is refused, so the run never writes
                // through a link.
                if (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                {
                    return X("専用一時領域がリンク先を指しています。安全を確認できないため実行しません。");
                }
                Directory.CreateDirectory(root);
                // The "N" format gives 32 hex digits without hyphens, the same form
                // TryCleanOwnedRun requires before it deletes anything.
                runDir = Path.Combine(root, Guid.NewGuid().ToString("N"));
                // An existing entry with the same name is refused while ownedRunCreated is still
                // false, so the finally block leaves it alone.
                if (Directory.Exists(runDir) || File.Exists(runDir))
                {
                    return X("専用領域の実行IDが既存データと重複しました。上書きせず中止します。");
                }
                Directory.CreateDirectory(runDir);
                ownedRunCreated = true;
                if ((File.GetAttributes(runDir) & FileAttributes.ReparsePoint) != 0)
                {
                    return X("専用領域を安全に確保できません。");
                }
                if (testBeforeMarker != null)
                {
                    testBeforeMarker();
                }
                // The marker text is the fixed prefix plus the folder's own name, and
                // TryCleanOwnedRun compares it exactly, so a marker copied into another folder
                // does not match.
                byte[] marker = System.Text.Encoding.ASCII.GetBytes("IXVOFEN-A12-v1:" + Path.GetFileName(runDir));
                // CreateNew throws if the file already exists, so nothing present beforehand is
                // overwritten.
                using (FileStream markerStream = new FileStream(Path.Combine(runDir, "owner.txt"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    markerStream.Write(marker, 0, marker.Length);
                }
                // Lowered priority keeps the sample from competing with other work; the finally
                // block restores the saved value.
                thread.Priority = System.Threading.ThreadPriority.BelowNormal;
                System.Diagnostics.Stopwatch all = System.Diagnostics.Stopwatch.StartNew();
                // Baseline for the 64 MiB managed-memory growth check further down.
                long gcBefore = GC.GetTotalMemory(false);
                started = true;
                if (testFailAfterStart)
                {
                    throw new IOException("injected sample failure");
                }
                if (testLeaveUnknownFile)
                {
                    File.WriteAllText(Path.Combine(runDir, "unknown.txt"), "test only");
                }
                System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
                // Builds 100 entries of the form 項目000,値0 through 項目099,値99.
                string[] list = Enumerable.Range(0, 100).Select(i => "項目" + i.ToString("D3") + ",値" + i).ToArray();
                timer.Stop();
                result.ListMs = timer.Elapsed.TotalMilliseconds;
                token.ThrowIfCancellationRequested();

                timer.Restart();
                // Only 項目050 to 項目059 contain 項目05, so exactly 10 hits are expected; any other
                // count is treated as a failure.
                string[] hits = list.Where(x => x.Contains("項目05")).ToArray();
                timer.Stop();
                result.SearchMs = timer.Elapsed.TotalMilliseconds;
                if (hits.Length != 10) throw new InvalidOperationException("検索結果の照合に失敗");
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(string.Join("\n", list) + "\n入力確認");
                if (bytes.Length > 16 * 1024 * 1024) throw new InvalidOperationException("一時保存量の上限");
                string file = Path.Combine(runDir, "sample.txt");
                timer.Restart();
                using (FileStream write = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    write.Write(bytes, 0, bytes.Length);
                }
                timer.Stop();
                result.WriteMs = timer.Elapsed.TotalMilliseconds;
                if (testAfterWrite != null)
                {
                    testAfterWrite(runDir);
                }
                token.ThrowIfCancellationRequested();

                timer.Restart();
                byte[] back = File.ReadAllBytes(file);
                timer.Stop();
                result.ReadMs = timer.Elapsed.TotalMilliseconds;
                token.ThrowIfCancellationRequested();
                if (!bytes.SequenceEqual(back)) throw new InvalidOperationException("保存・再読込結果が不一致");
                // Compares the managed heap size against the baseline; growth above 64 MiB counts
                // as a failed sample.
                if (GC.GetTotalMemory(false) - gcBefore > 64L * 1024 * 1024) throw new InvalidOperationException("サンプルの追加メモリ上限");
                all.Stop();
                result.Code = "完了"; result.Reason = "一覧 100 件の表示・検索・入力・保存・読み込みを確認しました。アプリ全体のご利用を保証するものではありません。";
                result.ElapsedMs = all.Elapsed.TotalMilliseconds;
                // A run over 30 seconds is downgraded to 中止, so Evaluate holds the grade instead
                // of grading it.
                if (all.Elapsed > TimeSpan.FromSeconds(30))
                {
                    result.Code = "中止";
                    result.Reason = "30 秒の上限を超えたため、性能の判定を保留しました。";
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation before the timed section leaves the code at X, meaning not run;
                // afterwards it becomes 中止.
                result.Code = started ? "中止" : "X";
                result.Reason = started ? "サンプルを中止しました。PC性能の判定はしません。" : "実行前に中止しました。サンプルは未実施です。";
            }
            catch (UnauthorizedAccessException)
            {
                result.Code = started ? "失敗" : "X";
                result.Reason = "専用一時領域への操作権限がありません。管理者権限へ変更せず、保存先の設定を確認してください。";
            }
            catch (IOException)
            {
                result.Code = started ? "失敗" : "X";
                // CreateDirectory throws IOException when a file already sits at the root path,
                // and this check picks the message for that case.
                result.Reason = (root != null && File.Exists(root) ? "専用一時領域の位置に既存ファイルがあります。上書きせず中止しました。" : "専用一時領域を安全に使用できません。空き容量と他のプログラムの使用状況を確認してください。");
            }
            catch (Exception)
            {
                result.Code = (started ? "失敗" : "X");
                result.Reason = ((started ? "動作確認の途中で" : "動作確認の前の安全確認で") + "問題が発生したため中止しました。PC性能の判定は行いません。");
            }
            finally
            {
                try
                {
                    // A failed restore overrides any earlier outcome with X, so no grade is given.
                    thread.Priority = originalPriority;
                }
                catch
                {
                    result.Code = "X";
                    result.Reason = "処理優先度を元へ戻せませんでした。PC性能は判定しません。";
                }
                if (runDir != null)
                {
                    try
                    {
                        // An empty, non-link folder is removed directly, e.g. when the hook before
                        // the marker throws; otherwise TryCleanOwnedRun must validate it, and an
                        // extra file such as unknown.txt leaves it in place.
                        if (ownedRunCreated && Directory.Exists(runDir) && Directory.GetFileSystemEntries(runDir).Length == 0 && (File.GetAttributes(runDir) & FileAttributes.ReparsePoint) == 0)
                        {
                            Directory.Delete(runDir);
                        }
                        else if (ownedRunCreated && Directory.Exists(runDir) && !TryCleanOwnedRun(runDir))
                        {
                            result.ResidualPath = runDir;
                        }
                    }
                    catch
                    {
                        result.ResidualPath = runDir;
                    }
                    // A leftover folder overrides even a completed run with 要対応, which makes
                    // TrialGuidance hold the trial.
                    if (result.ResidualPath != null)
                    {
                        result.Code = "要対応";
                        result.Reason = "サンプルの生成物を片付けられませんでした。表示された場所を管理者へ伝えてください。既存データは自動削除していません。";
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 32 MiB is 33,554,432 bytes; exactly that amount passes.
        /// </summary>
        public static string CheckPreflight(long availableBytes)
        {
            return availableBytes >= 32L * 1024 * 1024 ? null : "一時保存先の空き容量が32 MB 未満です。空き容量を確保してください。";
        }

        public static string RecoverResidualRuns()
        {
            return RecoverResidualRunsCore(Path.Combine(Path.GetTempPath(), "IXVOFEN-A12-Sample"));
        }

        /// <summary>
        /// Only direct subfolders are examined, each through TryCleanOwnedRun; loose files in the
        /// root are neither counted nor removed, and an exception from a check ends the sweep.
        /// </summary>
        internal static string RecoverResidualRunsCore(string root)
        {
            if (!Directory.Exists(root))
            {
                return "前回のサンプル残存なし。";
            }
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            {
                return "専用領域がリンクのため回収しません: " + root;
            }
            int removed = 0;
            int skipped = 0;
            foreach (string dir in Directory.EnumerateDirectories(root))
            {
                if (TryCleanOwnedRun(dir))
                {
                    removed++;
                }
                else
                {
                    skipped++;
                }
            }
            return "前回のサンプル回収 " + removed + " 件。確認できない領域 " + skipped + " 件は削除していません。" + (skipped == 0 ? "" : " 場所: " + root);
        }

        /// <summary>
        /// Returns false without deleting anything unless the folder is not a link, has a 32-digit
        /// GUID name, holds a matching marker, and contains only plain owner.txt and sample.txt
        /// files.
        /// </summary>
        public static bool TryCleanOwnedRun(string runDir)
        {
            if (!Directory.Exists(runDir) || (File.GetAttributes(runDir) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
            string name = Path.GetFileName(runDir);
            Guid guid;
            if (name.Length != 32 || !Guid.TryParseExact(name, "N", out guid))
            {
                return false;
            }
            string marker = Path.Combine(runDir, "owner.txt");
            if (!File.Exists(marker) || (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0 || File.ReadAllText(marker, System.Text.Encoding.ASCII) != "IXVOFEN-A12-v1:" + name)
            {
                return false;
            }
            string[] all = Directory.GetFileSystemEntries(runDir);
            if (all.Any(x => Path.GetFileName(x) != "owner.txt" && Path.GetFileName(x) != "sample.txt"))
            {
                return false;
            }
            string sample = Path.Combine(runDir, "sample.txt");
            if (all.Any(x => (File.GetAttributes(x) & FileAttributes.ReparsePoint) != 0 || Directory.Exists(x)))
            {
                return false;
            }
            if (File.Exists(sample))
            {
                File.Delete(sample);
            }
            // The sample is deleted before the marker, so if that delete throws, the marker stays
            // and a later sweep can still recognise the folder.
            File.Delete(marker);
            // A non-recursive delete throws if any entry appeared after the checks.
            Directory.Delete(runDir);
            return true;
        }

        /// <summary>
        /// Builds a result that keeps the default code X and zero timings, with only the reason
        /// set.
        /// </summary>
        private static SampleResult X(string reason)
        {
            SampleResult result = new SampleResult();
            result.Reason = reason;
            return result;
        }
    }

    public partial class SamplePreviewWindow : System.Windows.Window
    {
        /// <summary>
        /// Holds 100 fixed entries, 模擬項目 000 to 模擬項目 099, that the search filters.
        /// </summary>
        private readonly string[] items = Enumerable.Range(0, 100).Select(i => "模擬項目 " + i.ToString("D3")).ToArray();
        public SamplePreviewWindow()
        {
            InitializeComponent();
            BrilevioQuestionClient.AttachButton(this, "A12 サンプル操作", "PC診断｜サンプル操作");
            RefreshItems();
        }
        private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            RefreshItems();
        }
        /// <summary>
        /// Returns early when either named control is not yet assigned, so a search event raised
        /// during initialization does nothing.
        /// </summary>
        private void RefreshItems()
        {
            if (ItemsList == null || SearchBox == null)
            {
                return;
            }
            string query = SearchBox.Text.Trim();
            // Case-insensitive substring match; an empty query matches every item because IndexOf
            // of an empty string returns 0.
            ItemsList.ItemsSource = items.Where(x => x.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            if (ItemsList.Items.Count > 0)
            {
                ItemsList.SelectedIndex = 0;
            }
        }
        private void Run_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ItemsList.SelectedItem == null || string.IsNullOrWhiteSpace(InputBox.Text))
            {
                System.Windows.MessageBox.Show(this, "模擬項目を選び、テスト用の文字を入力してください。", "操作確認", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // Setting DialogResult closes a window opened with ShowDialog and becomes that call's
            // return value.
            DialogResult = true;
        }
        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }

    public static class TrialGuidance
    {
        /// <summary>
        /// The OS text is checked first, then support flags, then the sample state; for a completed
        /// sample the advice comes from matching Evaluate's leading phrases.
        /// </summary>
        public static string For(PcReadout pc, SampleResult sample)
        {
            if (pc.Os.StartsWith("未確認", StringComparison.Ordinal))
            {
                return "次にすること：OS を確認できません。お試しをご案内する前に、Windows の版数を確認のうえ、担当者へご相談ください。";
            }
            if (!pc.DiagnosticSupported || !pc.AppOsSupported)
            {
                return "次にすること：IXVOFEN アプリの動作条件を満たしていないため、ご利用いただけません。アプリのお試しはご案内できません。";
            }
            if (sample == null)
            {
                return "次にすること：OS の動作条件は問題ありません。ご希望であれば動作確認をお試しいただき、結果と注意点をご確認ください。";
            }
            if (sample.Code == "要対応")
            {
                return "次にすること：動作確認の後片付けを確認できません。表示された場所を担当者にお伝えいただき、確認が終わるまでアプリのお試しは保留してください。";
            }
            if (sample.Code == "完了")
            {
                string grade = PerformanceGrade.Evaluate(pc, sample);
                if (grade.Contains("PC性能：注意が必要"))
                {
                    return "次にすること：IXVOFEN の提供アプリをお試しいただけます。注意点をご確認のうえ、ご利用になるかはお客様がご判断ください。問題があれば中止し、担当者へお伝えください。";
                }
                if (grade.Contains("PC性能：確認できていません"))
                {
                    return "次にすること：必要な PC の情報が不足しています。OS の動作条件は問題ありませんが、ご利用可否は確認できていません。担当者の案内でアプリをお試しになる場合は、動作をご確認のうえ、問題があれば中止してください。";
                }
                return "次にすること：IXVOFEN の提供アプリをお試しください。今回の判定は動作を保証するものではありません。起動と基本操作をご確認のうえ、問題があれば中止し、担当者へお伝えください。";
            }
            // 中止, 失敗, X and any other code reach this text, which uses CodeReason for the reason.
            return "次にすること：" + SampleResult.CodeReason(sample.Code) + "、診断は完了していませんが、ご利用不可とは判定していません。OS の動作条件を満たす場合は、担当者の案内に従って IXVOFEN の提供アプリをお試しいただけます。起動と基本操作をご確認のうえ、問題があれば中止し、理由を担当者へお伝えください。";
        }
    }

    public static class AppVersionInfo
    {
        public const string DisplayVersion = "A12.0930.A0017";
    }
}
