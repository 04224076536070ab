/*
 * Defines the workspace capability codes as string constants. IsReadOnly marks five of them as
 * read-only, and Known lists all 19 for exact, case-sensitive lookup. Both IsReadOnly and Known
 * compare by ordinal, so a code matches only when it is spelled and cased exactly like one of the
 * values here.
 */
namespace ProgressBoard.Core.Authorization;

/// <summary>
/// ワークスペースの能力コード。
/// </summary>
public static class CapabilityCode
{
	/// <summary>
	/// Most codes follow an "Area.Action" form; some later ones have no dot.
	/// </summary>
	public const string ProjectRead = "Project.Read";
	public const string ProjectWrite = "Project.Write";
	public const string ProjectCreate = "Project.Create";
	public const string ProjectClose = "Project.Close";
	public const string HierarchyRead = "Hierarchy.Read";
	public const string HierarchyWrite = "Hierarchy.Write";
	public const string AssignmentManage = "Assignment.Manage";
	public const string MembershipInvite = "Membership.Invite";
	public const string MembershipRevoke = "Membership.Revoke";
	public const string MembershipHandoff = "Membership.Handoff";

	/// <summary>
	/// This value has no area prefix.
	/// </summary>
	public const string UserAdmin = "UserAdmin";

	/// <summary>文書一覧・状態の読み。</summary>
	public const string DocumentRead = "Document.Read";
	/// <summary>文書の開始・再登録・状態取得。</summary>
	public const string DocumentWrite = "Document.Write";
	public const string DocumentPublish = "Document.Publish";

	public const string GlobalUserAdminRead = "GlobalUserAdminRead";

	/// <summary>
	/// The value's casing ("PM") differs from the member name, and lookups are case-sensitive.
	/// </summary>
	public const string PmMasterManage = "PMMasterManage";

	public const string AiServerManage = "AiServerManage";

	public const string NotebookLmOptionManage = "NotebookLmOptionManage";

	/// <summary>
	/// Also counted as read-only by IsReadOnly, even though it is a use right; the value casing is
	/// "LM".
	/// </summary>
	public const string NotebookLmUse = "NotebookLMUse";

	/// <summary>
	/// 読み出しだけで全体状態を変えない能力なら true。
	/// </summary>
	public static bool IsReadOnly(string code) =>
		code == ProjectRead || code == HierarchyRead || code == DocumentRead
		|| code == GlobalUserAdminRead || code == NotebookLmUse;

	/// <summary>
	/// 既知の能力コードの集合（序数比較）。
	/// </summary>
	public static readonly System.Collections.Generic.IReadOnlySet<string> Known =
		new System.Collections.Generic.HashSet<string>(new[]
		{
			ProjectRead, ProjectWrite, ProjectCreate, ProjectClose, HierarchyRead, HierarchyWrite,
			AssignmentManage, MembershipInvite, MembershipRevoke, MembershipHandoff,
			DocumentRead, DocumentWrite, DocumentPublish, UserAdmin, GlobalUserAdminRead, PmMasterManage,
			AiServerManage, NotebookLmOptionManage, NotebookLmUse,
		}, System.StringComparer.Ordinal);
}
