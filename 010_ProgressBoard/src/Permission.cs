/*
 * Decides what the signed-in user may do. Role checks take a BoardRole, while the *Now methods
 * combine the static SignedInIsAdmin flag with DailyReportScope.GrantedPermissionCodes. They do
 * this through internal overloads that take both as arguments. Ensure and EnsurePrintAllowed turn
 * a refusal into a message box, and Ensure can hand the message to NotifyForTest instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ProgressBoard.Views.Project;

namespace ProgressBoard
{
    /// <summary>
    /// 権限。
    /// このアプリはWPFだが、権限のきめの中身はWPFから外したい。いつか厳しくするときに、ここを変えれば済むようにしておく。
    /// </summary>
    public static class Permission
    {
        /// <summary>
        /// These codes are looked up with Contains on the granted set, so their exact spelling
        /// matters.
        /// </summary>
        public const string PrintPermission = "PM.Print.Use";
        public const string TaskWritePermission = "PM.Task.Write";
        public const string ProjectWritePermission = "PM.Project.Write";
        public const string ChatWritePermission = "PM.Chat.Write";
        public const string DailyReportWritePermission = "PM.DailyReport.Write";
        public const string MasterReadPermission = "PM.Master.Read";
        public const string MasterManagePermission = "PM.Master.Manage";
        public const string AiUsePermission = "PM.Ai.Use";
        public const string ExpenseReadPermission = "PM.Expense.Read";
        public const string ExpenseWritePermission = "PM.Expense.Write";

        public static bool CanEdit(BoardRole role)
        {
            // Same rule as CanAddProject and CanCloseProject: only Admin and Installer pass.
            return role == BoardRole.Admin || role == BoardRole.Installer;
        }

        public static bool CanAddProject(BoardRole role)
        {
            return role == BoardRole.Admin || role == BoardRole.Installer;
        }

        public static bool CanCloseProject(BoardRole role)
        {
            return role == BoardRole.Admin || role == BoardRole.Installer;
        }

        public static bool CanView(BoardRole role)
        {
            // Reader is the only extra role here; any other role value is refused.
            return role == BoardRole.Admin || role == BoardRole.Installer || role == BoardRole.Reader;
        }

        /// <summary>[PD-204] マスターの編集は、管理者権限だけ。設置・閲覧は見るだけ。この画面で案件や印を触らせない。</summary>
        public static bool CanEditMaster(BoardRole role)
        {
            return role == BoardRole.Admin;
        }

        /// <summary>いま使っている人が管理者か。</summary>
        public static bool IsAdminNow(string? person = null)
        {
            return SignedInIsAdmin;
        }

        /// <summary>
        /// サインインした人が管理者か。[PD-299]
        /// </summary>
        public static bool SignedInIsAdmin { get; set; }

        /// <summary>印刷できない操作で見せる、次に何をするかと、権限を出す先。</summary>
        public static string PrintDeniedMessage
            => Denied("印刷・Excel に出す");

        /// <summary>この操作は権限が要ります。権限は、会社の管理者が印を付けます。</summary>
        public static bool CanPrintNow()
            => CanPrint(SignedInIsAdmin, DailyReportScope.GrantedPermissionCodes);

        /// <summary>
        /// Admin passes whatever the codes; a null set counts as empty, so isAdmin false with null
        /// gives false, and with {"PM.Print.Use"} gives true.
        /// </summary>
        internal static bool CanPrint(bool isAdmin, IReadOnlySet<string>? granted)
            => isAdmin || (granted?.Contains(PrintPermission) ?? false);

        /// <summary>印刷できないときは、はっきり止めて伝える。WPFを引数で受けるのは、このWPFだけ。</summary>
        public static bool EnsurePrintAllowed(Window? owner)
        {
            // Unlike Ensure, this path never consults NotifyForTest and always shows a box when
            // refused.
            if (CanPrintNow()) return true;
            // A null owner uses the ownerless MessageBox overload.
            if (owner is not null)
                MessageBox.Show(owner, PrintDeniedMessage, "印刷", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(PrintDeniedMessage, "印刷", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>[PS-003] 直接の Sタスク作成・移動・完了・削除は PD-409 task：write。親タスクが読めれば行える、は誤り。</summary>
        public static bool CanWriteTasksNow()
            => CanWriteTasks(SignedInIsAdmin, DailyReportScope.GrantedPermissionCodes);

        internal static bool CanWriteTasks(bool isAdmin, IReadOnlySet<string>? granted)
            => isAdmin || (granted?.Contains(TaskWritePermission) ?? false);

        /// <summary>[PD-410] 案件追加・編集・削除には project:write。画面が見えているだけでは行えない。</summary>
        public static bool CanWriteProjectsNow()
            => CanWriteProjects(SignedInIsAdmin, DailyReportScope.GrantedPermissionCodes);

        internal static bool CanWriteProjects(bool isAdmin, IReadOnlySet<string>? granted)
            => isAdmin || (granted?.Contains(ProjectWritePermission) ?? false);

        /// <summary>[PD-502] チャット本文の作成・編集・予定化はチャット書き込み権限の後ろ。本文を開けることは別に扱います。</summary>
        public static bool CanWriteChatNow()
            => CanWriteChat(SignedInIsAdmin, DailyReportScope.GrantedPermissionCodes);

        internal static bool CanWriteChat(bool isAdmin, IReadOnlySet<string>? granted)
            => isAdmin || (granted?.Contains(ChatWritePermission) ?? false);

/// <summary>この人がどうするか。管理者は全部、ほかは渡されたセットで決めます。</summary>
        public static bool Has(string code)
            => Has(SignedInIsAdmin, DailyReportScope.GrantedPermissionCodes, code);

        /// <summary>
        /// The same rule as the specific checks, for any code; CanWriteTasks and the like are this
        /// rule with a fixed code.
        /// </summary>
        internal static bool Has(bool isAdmin, IReadOnlySet<string>? granted, string code)
            => isAdmin || (granted?.Contains(code) ?? false);

        /// <summary>権限のない操作で見せる文。次に何をするかと出す先を書きます。</summary>
        public static string DeniedMessage(string code)
            => Denied(code switch
            {
                DailyReportWritePermission => "日報を書く",
                MasterReadPermission => "マスターを見る",
                MasterManagePermission => "マスターを直す",
                AiUsePermission => "AI を使う",
                ExpenseReadPermission => "経費を見る",
                ExpenseWritePermission => "経費を入れる",
                ProjectWritePermission => "プロジェクトを直す",
                _ => "この操作",
            });

        public static string DeniedFor(string what) => Denied(what);

        /// <summary>
        /// The phrase is placed before one fixed instruction; "AI を使う" yields "AI を使うには権限が要ります。"
        /// followed by that instruction.
        /// </summary>
        static string Denied(string what)
            => what + "には権限が要ります。"
               + "会社の管理者に、［このアプリを使う社員を選ぶ］で、できる事に印を付けてもらってください。";

        /// <summary>権限がないときに出すしかけ。テストでは捕まえて数えられます。</summary>
        public static Action<Window?, string, string>? NotifyForTest { get; set; }

        /// <summary>権限があればtrue。なければ、何が要るかを出してfalse。</summary>
        public static bool Ensure(Window? owner, string code, string title)
        {
            // A granted code returns before any message is built.
            if (Has(code)) return true;
            var 文 = DeniedMessage(code);
            // Read once into a local so this call uses a single delegate even if the property is
            // reassigned meanwhile.
            var t = NotifyForTest;
            if (t is not null) { t(owner, title, 文); return false; }
            if (owner is not null) MessageBox.Show(owner, 文, title, MessageBoxButton.OK, MessageBoxImage.Information);
            else MessageBox.Show(文, title, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        public static void CloseProject(ProjectData project)
        {
            // Throws ArgumentNullException for a null project before anything changes.
            ArgumentNullException.ThrowIfNull(project);
            // 案件と工程と進捗は削除しない。終了マークだけを変更する。
            project.Status = "終了";
        }
    }
}
