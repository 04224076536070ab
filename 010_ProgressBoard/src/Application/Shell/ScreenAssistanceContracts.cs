/*
 * Records describing each screen's help text, its consultation route with allowed roles and
 * required capability, an entry that combines them with a build id and control counts, and a
 * validation result.
 */
namespace ProgressBoard.Application.Shell;

/// <summary>
/// 画面単位の説明と処理要求(AI)の案内契約。
/// 画面にある入力欄または処理項目を説明するだけで、投入・保存・承認・公開・送信を実行しない。
/// </summary>
public sealed record ScreenHelpContract(
    string Purpose,
    string FirstAction,
    IReadOnlyList<string> Steps,
    string RequiredInputs,
    string SaveResult,
    string ReturnPath,
    string PermissionLimit,
    string FailureRecovery,
    string NextRoute);

public sealed record ScreenConsultationContract(
    string Route,
    ShellRole AllowedRoles,
    string RequiredCapability);

public sealed record ScreenAssistanceEntry(
    string ScreenId,
    string BuildId,
    ScreenHelpContract Help,
    ScreenConsultationContract Consultation,
    int AiControlCount,
    int HelpControlCount);

/// <summary>
/// Pairs an error flag with the list of error messages.
/// </summary>
public sealed record ScreenAssistanceValidation(
    bool HasErrors,
    IReadOnlyList<string> Errors);
