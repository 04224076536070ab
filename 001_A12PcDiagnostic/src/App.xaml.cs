/*
 * Starts the diagnostic app only when no other copy is running for the same Windows user and
 * install folder. It then passes the command-line arguments to the handoff receiver before normal
 * WPF startup continues.
 */
using System;
using System.Windows;
using System.Threading;

namespace A12.PcDiagnostic
{
    /// <summary>
    /// PC診断アプリの入口。
    ///
    /// 二重起動防止:
    ///   Mutex 名は、実行フォルダのパス（小文字）を Base64 へ変換し、
    ///   "/" → "_" , "+" → "-" に置き換えた文字列の末尾 40 文字で決める。
    ///   string.GetHashCode() はプロセスごとに値が変わることがあるので、判定に使わない。
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held in a static field for the whole process, so the named mutex stays owned while the
        /// first copy runs.
        /// </summary>
        private static Mutex? singleInstance;

        protected override void OnStartup(StartupEventArgs e)
        {
            string baseDirPath = AppDomain.CurrentDomain.BaseDirectory.ToLowerInvariant();
            string baseDirHash = Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(baseDirPath))
                .Replace('/', '_').Replace('+', '-');
            // Base64 turns every 3 bytes into 4 characters, so any path longer than 30 UTF-8 bytes
            // gives more than 40 characters. Keeping only the tail bounds the name length.
            if (baseDirHash.Length > 40) baseDirHash = baseDirHash.Substring(baseDirHash.Length - 40);
            bool createdNew;
            // Because the name combines the user name with the folder key, each user and each
            // install folder can run one copy. Passing true for initial ownership means the first
            // process holds the mutex.
            singleInstance = new Mutex(true,
                @"Local\IXVOFEN.A12.PcDiagnostic." + Environment.UserName + "." + baseDirHash,
                out createdNew);
            if (!createdNew)
            {
                MessageBox.Show(
                    "PC診断はすでに開いています。タスクバーの「PC診断」を押してください。",
                    "PC診断", MessageBoxButton.OK, MessageBoxImage.Information);
                // Returning here skips both the handoff initialization and base.OnStartup for the
                // second copy.
                Shutdown(0);
                return;
            }
            BrilevioHandoffReceiver.InitializeFromStartup(e.Args);
            base.OnStartup(e);
        }

    }
}
