/*
 * Runs one consultation session: SevenConsultationSessionService stores the caller's session
 * handle, user id, generation and project and exposes a Status. Initialize checks its inputs,
 * reauthorizes through the authority, validates the receipt and then asks the provider to
 * initialize, unless the same identity is already Ready. Ask reauthorizes again before every
 * question and passes the trimmed summary to the provider. A failed validation revokes the
 * session, which clears both the provider and the stored identity.
 */
using System;

namespace ProgressBoard.Application.Ai;

public sealed record SevenAuthorityReceipt(bool Allowed, int CommonUserId, string CurrentUserRole, string ProjectId, DateTimeOffset ExpiresAtUtc, string Reason);

public sealed record SevenConsultationStatus(SevenSessionState State, int CommonUserId, string CurrentUserRole, string ProjectId, string AuthorityRoleCode, string DisplayName, string Message, bool NormalProjectFunctionsAvailable)
{
    public bool HasDecidedDisplayName => !string.IsNullOrWhiteSpace(DisplayName);
    public bool CanAsk => State == SevenSessionState.Ready;
}

public sealed record SevenConsultationResult(bool Accepted, string BusinessAnswer, string Reason);

public sealed class BrokerSevenConsultationAuthority : ISevenConsultationAuthority
{
    private readonly LandeRia.Wpf.ResolvedLogin login;
    public BrokerSevenConsultationAuthority(LandeRia.Wpf.ResolvedLogin login)
    {
        this.login = login;
    }

    /// <summary>
    /// Compares handle and generation ordinally and the user id exactly with login.Session, and
    /// rejects a blank projectId, all before login.Authority is called; a generation differing only
    /// in letter case is denied here.
    /// </summary>
    public SevenAuthorityReceipt Reauthorize(string sessionHandle, int commonUserId, string generation, string projectId)
    {
        if (!string.Equals(sessionHandle, login.Session.Handle, StringComparison.Ordinal) || commonUserId != login.Session.UserId || !string.Equals(generation, login.Session.Generation, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(projectId))
            return new SevenAuthorityReceipt(false, 0, "", "", DateTimeOffset.MinValue, "利用資格が一致しません。");
        var result = login.Authority.Reauthorize(new LandeRia.Storage.ReauthorizeRequest(sessionHandle, commonUserId, generation, "brilevio.progressboard"));
        // An allowed result still counts as denied when its user or expiry is null; a blank reason
        // is replaced by the fixed message.
        if (!result.Allowed || result.User is null || result.ExpiresAtUtc is null)
            return new SevenAuthorityReceipt(false, 0, "", "", DateTimeOffset.MinValue, string.IsNullOrWhiteSpace(result.Reason) ? "利用資格を確認できません。" : result.Reason);
        // The project id is echoed from the argument rather than taken from the result, so the
        // service's project check compares against the value it sent.
        return new SevenAuthorityReceipt(true, result.User.Id, result.User.Role.ToString(), projectId, result.ExpiresAtUtc.Value, "");
    }
}

public sealed class AiGateSevenConsultationProvider : ISevenConsultationProvider
{
    public bool TryInitialize(SevenAuthorityReceipt receipt, out string reason)
    {
        reason = AiGate.使える ? "" : AiGate.使えない理由;
        return AiGate.使える;
    }
    public SevenConsultationResult Ask(SevenAuthorityReceipt receipt, string businessSummary)
    {
        // Waits synchronously on AiGate.聞くAsync with an empty first argument; the receipt is not
        // passed on, and an exception thrown here reaches the catch in
        // SevenConsultationSessionService.Ask.
        var answer = AiGate.聞くAsync("", businessSummary).GetAwaiter().GetResult();
        if (!answer.Ok)
            return new SevenConsultationResult(false, "", answer.Reason);
        return new SevenConsultationResult(true, answer.Text, "");
    }
    public void Clear() { }
}

public sealed class SevenConsultationSessionService
{
    public const string AuthorityRoleSeven = "Seven";
    private readonly ISevenConsultationAuthority authority;
    private readonly ISevenConsultationProvider provider;
    private readonly Func<DateTimeOffset> utcNow;
    /// <summary>
    /// Identity of the current session; empty strings and 0 mean none, and both Clear and Revoke
    /// reset these fields.
    /// </summary>
    private string handle = "";
    private string generation = "";
    private string projectId = "";
    private int commonUserId;
    private SevenAuthorityReceipt? lastReceipt;

    public SevenConsultationStatus Status { get; private set; } = Disabled("共通入口からログインすると相談を利用できます。");

    public SevenConsultationSessionService(ISevenConsultationAuthority authority, ISevenConsultationProvider provider, Func<DateTimeOffset> utcNow)
    {
        this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
        this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
        this.utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
    }

    public SevenConsultationStatus Initialize(string sessionHandle, int userId, string sessionGeneration, string selectedProjectId)
    {
        // Blank inputs or a non-positive user id only replace Status with Disabled; the stored
        // identity and lastReceipt stay as they were, and the authority is not called.
        if (string.IsNullOrWhiteSpace(sessionHandle) || userId <= 0 || string.IsNullOrWhiteSpace(sessionGeneration) || string.IsNullOrWhiteSpace(selectedProjectId))
            return Status = Disabled("利用者またはプロジェクトを確認できないため、相談は利用できません。");
        var receipt = authority.Reauthorize(sessionHandle, userId, sessionGeneration, selectedProjectId);
        if (!Valid(receipt, userId, selectedProjectId)) return Revoke(receipt.Reason);
        // Computed before the fields are overwritten: calling Initialize again with the same four
        // values while Ready refreshes lastReceipt but does not call TryInitialize a second time.
        bool sameReady = handle == sessionHandle && commonUserId == userId && generation == sessionGeneration && projectId == selectedProjectId && Status.State == SevenSessionState.Ready;
        handle = sessionHandle; commonUserId = userId; generation = sessionGeneration; projectId = selectedProjectId; lastReceipt = receipt;
        if (sameReady) return Status;
        // On failure the identity stays stored but the state is not Ready, so a later Initialize
        // with the same values tries the provider again.
        if (!provider.TryInitialize(receipt, out var reason)) return Status = Make(SevenSessionState.Unavailable, receipt, string.IsNullOrWhiteSpace(reason) ? "AI相談を準備できません。通常のプロジェクト操作は続けられます。" : reason);
        return Status = Make(SevenSessionState.Ready, receipt, "相談できます。");
    }

    public SevenConsultationResult Ask(string businessSummary)
    {
        if (Status.State != SevenSessionState.Ready || lastReceipt is null) return new SevenConsultationResult(false, "", Status.Message);
        if (string.IsNullOrWhiteSpace(businessSummary)) return new SevenConsultationResult(false, "", "相談内容を入力してください。");
        // Reauthorizes with the stored identity before each question, so an expired or withdrawn
        // login revokes the session before the provider sees the summary.
        var receipt = authority.Reauthorize(handle, commonUserId, generation, projectId);
        if (!Valid(receipt, commonUserId, projectId)) { Revoke(receipt.Reason); return new SevenConsultationResult(false, "", Status.Message); }
        lastReceipt = receipt;
        // A provider result with Accepted false leaves Status unchanged, while an exception sets
        // Unavailable but keeps the identity, so Ask refuses until Initialize restores Ready.
        try { return provider.Ask(receipt, businessSummary.Trim()); }
        catch { Status = Make(SevenSessionState.Unavailable, receipt, "AI相談へ接続できません。通常のプロジェクト操作は続けられます。"); return new SevenConsultationResult(false, "", Status.Message); }
    }

    public void Clear()
    {
        provider.Clear();
        handle = generation = projectId = ""; commonUserId = 0; lastReceipt = null;
        Status = Disabled("相談sessionは終了しました。");
    }

    /// <summary>
    /// Expiry must be strictly later than utcNow(); a receipt that expires exactly at the current
    /// instant fails.
    /// </summary>
    private bool Valid(SevenAuthorityReceipt receipt, int userId, string project) => receipt.Allowed && receipt.CommonUserId == userId && receipt.ProjectId == project && receipt.ExpiresAtUtc > utcNow();
    private SevenConsultationStatus Revoke(string reason)
    {
        provider.Clear(); handle = generation = projectId = ""; commonUserId = 0; lastReceipt = null;
        return Status = new SevenConsultationStatus(SevenSessionState.Revoked, 0, "", "", AuthorityRoleSeven, "", string.IsNullOrWhiteSpace(reason) ? "利用資格を確認できないため、相談sessionを終了しました。" : reason, true);
    }
    private static SevenConsultationStatus Make(SevenSessionState state, SevenAuthorityReceipt receipt, string message) => new(state, receipt.CommonUserId, receipt.CurrentUserRole, receipt.ProjectId, AuthorityRoleSeven, "", message, true);
    private static SevenConsultationStatus Disabled(string message) => new(SevenSessionState.Disabled, 0, "", "", AuthorityRoleSeven, "", message, true);
}
