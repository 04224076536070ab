/*
 * Serves the AI workspace for one project, and every read and write of that project's state goes
 * through the Access delegate of AiWorkspaceInMemoryAuthority. Commands first pass Pre, which
 * checks cancellation, capability, tenant, and a valid operation id and expected version. State
 * changes then go through Write, which replays any result already stored for the operation id,
 * checks tenant and version, and bumps the version on success. Prompt runs and draft saves work in
 * three steps. A claim step records a pending operation id, the runner or publisher is then
 * awaited outside Access, and a finish step applies the outcome only if that pending id still
 * matches. An OutcomeUnknown run state blocks new prompt runs and saves.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Ai;

/// <summary>
/// One class implements both the query and command interfaces, so reads and writes share the same
/// authority, authorizer and result conventions.
/// </summary>
public sealed class AiWorkspaceAuthorityService :
    IAiWorkspaceQuery,
    IAiWorkspaceCommands
{
    /// <summary>
    /// Every access to project state, including every version check and claim, is made inside this
    /// object's Access delegate.
    /// </summary>
    private readonly AiWorkspaceInMemoryAuthority _authority;
    private readonly ICapabilityAuthorizer _auth;
    /// <summary>
    /// Runs and cancels AI prompts. SendPromptAsync awaits it between its claim and finish steps,
    /// not inside Access.
    /// </summary>
    private readonly IAiPreviewRunner _runner;
    /// <summary>
    /// Publishes draft bytes captured at claim time, and its outcome is written back in a separate
    /// Access call.
    /// </summary>
    private readonly IAiGeneratedDraftPublisher _publisher;

    public AiWorkspaceAuthorityService(
        AiWorkspaceInMemoryAuthority authority,
        ICapabilityAuthorizer auth,
        IAiPreviewRunner runner,
        IAiGeneratedDraftPublisher publisher)
    {
        _authority = authority;
        _auth = auth;
        _runner = runner;
        _publisher = publisher;
    }

    /// <summary>
    /// Query path that checks capability directly instead of through Pre, so it needs no operation
    /// id or expected version. A tenant mismatch yields AuthorityUnavailable.
    /// </summary>
    public Task<ServiceResult<AiWorkspaceSnapshot>> GetAsync(
        QueryContext c,
        CancellationToken t)
    {
        // Cancellation throws here, whereas command paths return a ServiceCancelled result from
        // Pre.
        t.ThrowIfCancellationRequested();
        var denied = Authorize<AiWorkspaceSnapshot>(
            c.Session,
            c.Screen.Scope,
            c.RequiredCapabilityCode);
        if (denied is not null)
        {
            return Task.FromResult(denied);
        }

        return Task.FromResult(
            _authority.Access<ServiceResult<AiWorkspaceSnapshot>>(
                c.Screen.Scope.Project,
                state => state.Seed.TenantId != c.Session.Tenant
                    ? new ServiceAuthorityUnavailable<AiWorkspaceSnapshot>(
                        new ServiceFailure(
                            "AI-TENANT-MISMATCH",
                            "対象範囲が一致しません。"))
                    : Success(state)));
    }

    /// <summary>
    /// Runs through Mutate, so a repeated operation id returns the stored snapshot, and a stale
    /// expected version gets a conflict before the provider is checked.
    /// </summary>
    public Task<ServiceResult<AiWorkspaceSnapshot>> SelectProviderAsync(
        SelectAiProviderCommand c,
        CancellationToken t)
        => Mutate(
            c.Context,
            t,
            state =>
            {
                // The provider must appear in the seed list and be enabled. An unknown or disabled
                // id leaves state and version unchanged.
                if (!state.Seed.Providers.Any(
                        provider => provider.Enabled
                            && provider.ProviderId == c.ProviderId))
                {
                    return Invalid(
                        "AI-PROVIDER-DENIED",
                        "選択したAIは利用できません。");
                }

                state.Provider = c.ProviderId;
                return Success(state);
            });

    public async Task<ServiceResult<AiWorkspaceSnapshot>> SendPromptAsync(
        SendAiPromptCommand c,
        CancellationToken t)
    {
        var pre = Pre(c.Context, t);
        if (pre is not null)
        {
            return pre;
        }

        // A blank or whitespace-only prompt is rejected before any state is read, so the version
        // does not move.
        if (string.IsNullOrWhiteSpace(c.PromptText))
        {
            return Invalid(
                "AI-PROMPT-REQUIRED",
                "相談内容を入力してください。");
        }

        // A new request id for each call, which the finish step compares to detect that a newer
        // run has replaced this one.
        var request = new AiRequestId(Guid.NewGuid());
        // Stays false when Write replays a result stored for this operation id without calling the
        // delegate. A retried operation then returns that earlier result instead of starting a
        // second run.
        var fresh = false;
        var prepared = Write(c.Context, state =>
        {
            // PendingRunOperationId acts as the run claim, so while another run is pending, or its
            // outcome is unknown, a new run is refused.
            if (state.RunState == AiRunState.OutcomeUnknown
                || state.PendingRunOperationId is not null)
            {
                return Invalid(
                    "AI-OUTCOME-UNKNOWN",
                    "結果確認が終わるまで再実行できません。");
            }

            if (!state.Seed.Providers.Any(
                    provider => provider.Enabled
                        && provider.ProviderId == c.ProviderId))
            {
                return Invalid(
                    "AI-PROVIDER-DENIED",
                    "選択したAIは利用できません。");
            }

            // Claims the run by recording the request and owning operation id and marking it
            // Running. It also clears the previous answers and draft so older output is not shown
            // with the new run.
            state.Provider = c.ProviderId;
            state.RequestId = request;
            state.PendingRunOperationId = c.Context.OperationId.Value;
            state.RunState = AiRunState.Running;
            state.Answers = Array.Empty<AiAnswerView>();
            state.DraftId = null;
            state.DraftBytes = ReadOnlyMemory<byte>.Empty;
            fresh = true;
            return Success(state);
        });
        // Also stops on validation failures or conflicts from Write, which return without claiming
        // anything.
        if (!fresh || prepared is not ServiceSucceeded<AiWorkspaceSnapshot>)
        {
            return prepared;
        }

        ServiceResult<AiPreviewResult> run;
        try
        {
            // The runner is awaited outside Access, so other commands can change state meanwhile,
            // which is why the finish step rechecks ownership.
            run = await _runner.RunAsync(
                    c.Context,
                    c.ProviderId,
                    c.PromptText,
                    t)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation by the token becomes a Cancelled run state rather than an unknown
            // outcome.
            run = new ServiceCancelled<AiPreviewResult>(
                new ServiceFailure("AI-CANCELLED", "AI実行を取り消しました。"));
        }
        catch
        {
            // Any other exception leaves it unclear whether the run happened, so it becomes
            // OutcomeUnknown, which blocks later runs and saves.
            run = new ServiceAuthorityUnavailable<AiPreviewResult>(
                new ServiceFailure(
                    "AI-OUTCOME-UNKNOWN",
                    "AI実行結果を確認できません。"));
        }

        return _authority.Access(
            c.Context.Screen.Scope.Project,
            state =>
            {
                // If the request id or pending operation id was replaced, this outcome is dropped
                // as a conflict and state stays as the newer command left it.
                if (state.RequestId != request
                    || state.PendingRunOperationId != c.Context.OperationId.Value)
                {
                    return new ServiceConflict<AiWorkspaceSnapshot>(
                        new ServiceFailure(
                            "AI-RUN-STALE",
                            "AI実行状態が変わりました。"),
                        new EntityVersion(state.Version));
                }

                // The run claim is released whatever the outcome.
                state.PendingRunOperationId = null;
                if (run is ServiceSucceeded<AiPreviewResult> runSuccess)
                {
                    state.Answers = runSuccess.Value.Answers;
                    state.DraftId = runSuccess.Value.DraftId;
                    state.DraftBytes = runSuccess.Value.DraftBytes;
                    state.RunState = AiRunState.Completed;
                    state.RunReceipt = c.Context.OperationId.Value;
                }
                else
                {
                    // Clearing the bytes means SaveAsync, which needs non-empty draft bytes,
                    // cannot publish output from a run that did not complete.
                    state.DraftBytes = ReadOnlyMemory<byte>.Empty;
                    state.RunState = run switch
                    {
                        ServiceCancelled<AiPreviewResult> => AiRunState.Cancelled,
                        ServiceAuthorityUnavailable<AiPreviewResult> =>
                            AiRunState.OutcomeUnknown,
                        _ => AiRunState.Failed
                    };
                }

                // A second bump after the one Write made at claim time. For example, a claim at
                // expected version 4 leaves 5, and finishing leaves 6.
                state.Version++;
                // An unknown outcome surfaces as a validation failure telling the user to wait.
                // Other failures keep their kind through Convert.
                var result = run is ServiceSucceeded<AiPreviewResult>
                    ? Success(state)
                    : run is ServiceAuthorityUnavailable<AiPreviewResult>
                        ? Invalid(
                            "AI-OUTCOME-UNKNOWN",
                            "結果確認が終わるまで再実行できません。")
                        : run is ServiceCancelled<AiPreviewResult>
                            ? new ServiceCancelled<AiWorkspaceSnapshot>(
                                new ServiceFailure("AI-CANCELLED", "AI実行を取り消しました。"))
                            : Convert<AiWorkspaceSnapshot, AiPreviewResult>(run);
                // Overwrites the claim-time success that Write stored under this operation id, so
                // a retry after finishing gets the final outcome. A retry during the run still
                // gets the claim-time snapshot.
                state.Results[c.Context.OperationId.Value] = result;
                return result;
            });
    }

    /// <summary>
    /// The runner is asked to cancel first, and state changes only if it reports success.
    /// </summary>
    public async Task<ServiceResult<AiWorkspaceSnapshot>> CancelAsync(
        CancelAiRunCommand c,
        CancellationToken t)
    {
        var pre = Pre(c.Context, t);
        if (pre is not null)
        {
            return pre;
        }

        var run = await _runner.CancelAsync(c.Context, c.RequestId, t).ConfigureAwait(false);
        if (run is not ServiceSucceeded<UnitValue>)
        {
            return Convert<AiWorkspaceSnapshot, UnitValue>(run);
        }

        return Write(c.Context, state =>
        {
            // Cancel leaves PendingRunOperationId set, so a send's finish step that arrives later
            // still applies its own outcome.
            if (state.RequestId != c.RequestId
                || state.RunState is AiRunState.Completed
                    or AiRunState.OutcomeUnknown)
            {
                return Invalid("AI-CANCEL-DENIED", "この実行は取り消せません。");
            }

            // Write bumps the version and stores the snapshot under this operation id on success.
            state.RunState = AiRunState.Cancelled;
            state.DraftBytes = ReadOnlyMemory<byte>.Empty;
            return Success(state);
        });
    }

    /// <summary>
    /// Read-only: it passes Pre, so it still needs a valid operation id and expected version, but
    /// the version is not compared and no result is stored.
    /// </summary>
    public Task<ServiceResult<AiWorkspaceSnapshot>> CompareAsync(
        CompareAiAnswersCommand c,
        CancellationToken t)
        => ReadCommand(c.Context, t, state =>
            state.RequestId != c.RequestId
            || state.RunState != AiRunState.Completed
                ? Invalid("AI-ANSWER-NOT-READY", "比較できる回答がありません。")
                : Success(state));

    /// <summary>
    /// Same read-only path as CompareAsync, keyed by draft id instead of request id.
    /// </summary>
    public Task<ServiceResult<AiWorkspaceSnapshot>> PreviewAsync(
        PreviewGeneratedDraftCommand c,
        CancellationToken t)
        => ReadCommand(c.Context, t, state =>
            state.DraftId != c.DraftId
            || state.RunState != AiRunState.Completed
                ? Invalid("AI-DRAFT-NOT-READY", "生成物を確認できません。")
                : Success(state));

    public async Task<ServiceResult<AiWorkspaceSnapshot>> SaveAsync(
        SaveGeneratedDraftCommand c,
        CancellationToken t)
    {
        var pre = Pre(c.Context, t);
        if (pre is not null)
        {
            return pre;
        }

        // Only successful saves store a result under their operation id, so retrying after a
        // failed or unknown save runs the save again.
        var prior = _authority.Access(
            c.Context.Screen.Scope.Project,
            state => state.Results.TryGetValue(
                        c.Context.OperationId.Value,
                        out var old)
                     ? old as ServiceResult<AiWorkspaceSnapshot>
                     : null);
        if (prior is not null)
        {
            return prior;
        }

        var prepared = _authority.Access(
            c.Context.Screen.Scope.Project,
            state =>
            {
                // A claim needs the expected version, the same draft, a seed that allows saving,
                // non-empty bytes, no save already pending, and a run state that is not
                // OutcomeUnknown.
                if (state.Version != c.Context.ExpectedVersion.Value
                    || state.DraftId != c.DraftId
                    || !state.Seed.SaveAllowed
                    || state.DraftBytes.IsEmpty
                    || state.PendingSaveOperationId is not null
                    || state.RunState == AiRunState.OutcomeUnknown)
                {
                    return
                        (Allowed: false,
                         Bytes: ReadOnlyMemory<byte>.Empty);
                }

                // Claims the save and bumps the version. With an expected version of 6 the state
                // becomes 7, so other commands still expecting 6 conflict while the publish is in
                // flight.
                state.PendingSaveOperationId = c.Context.OperationId.Value;
                state.Version++;
                // The bytes are read inside Access, so the publish uses the draft as it stood at
                // claim time.
                return (Allowed: true, Bytes: state.DraftBytes);
            });
        if (!prepared.Allowed)
        {
            // One message covers every refusal reason, because the claim step reports only a yes
            // or no.
            return Invalid(
                "AI-SAVE-DENIED",
                "保存処理中、版競合、結果確認中、または保存できない画面です。");
        }

        ServiceResult<UnitValue> save;
        try
        {
            save = await _publisher.PublishAsync(
                    c.Context,
                    c.DraftId,
                    c.SaveScopeId,
                    prepared.Bytes,
                    t)
                .ConfigureAwait(false);
        }
        catch
        {
            // Every exception, including cancellation, is treated as an unknown save outcome.
            save = new ServiceAuthorityUnavailable<UnitValue>(
                new ServiceFailure(
                    "AI-SAVE-OUTCOME-UNKNOWN",
                    "保存結果を確認できません。"));
        }

        return _authority.Access(
            c.Context.Screen.Scope.Project,
            state =>
            {
                // Fence check: if the pending save id is no longer this operation's, the outcome
                // is not applied.
                if (state.PendingSaveOperationId != c.Context.OperationId.Value)
                {
                    return new ServiceConflict<AiWorkspaceSnapshot>(
                        new ServiceFailure(
                            "AI-SAVE-FENCE",
                            "保存処理の所有権が変わりました。"),
                        new EntityVersion(state.Version));
                }

                // Releases the claim and bumps again on every path past the fence. For example, 7
                // becomes 8.
                state.PendingSaveOperationId = null;
                state.Version++;
                if (save is ServiceSucceeded<UnitValue>)
                {
                    state.SaveReceipt = c.Context.OperationId.Value;
                    ServiceResult<AiWorkspaceSnapshot> success = Success(state);
                    state.Results[c.Context.OperationId.Value] = success;
                    return success;
                }

                if (save is ServiceAuthorityUnavailable<UnitValue>)
                {
                    // An unknown save reuses the run state's OutcomeUnknown, which blocks new
                    // prompt runs and further saves.
                    state.RunState = AiRunState.OutcomeUnknown;
                    return Invalid(
                        "AI-SAVE-OUTCOME-UNKNOWN",
                        "保存結果を確認するまで再実行できません。");
                }

                // Other publisher failures keep their kind. By this point the claim is already
                // released and the version already bumped.
                return Convert<AiWorkspaceSnapshot, UnitValue>(save);
            });
    }

    /// <summary>
    /// Goes through ReadValue. A draft id mismatch gives empty bytes, which equal the default
    /// value, so the result is a validation failure with the download code.
    /// </summary>
    public Task<ServiceResult<ReadOnlyMemory<byte>>> DownloadAsync(
        DownloadGeneratedDraftCommand c,
        CancellationToken t)
        => ReadValue(c.Context, t, state => state.DraftId != c.DraftId
            ? ReadOnlyMemory<byte>.Empty
            : state.DraftBytes, "AI-DOWNLOAD-DENIED");

    public Task<ServiceResult<string>> CopyAsync(CopyAiAnswerCommand c, CancellationToken t)
        => ReadValue(
            c.Context,
            t,
            state => state.RequestId != c.RequestId
                ? string.Empty
                : state.Answers
                    .FirstOrDefault(answer => answer.ProviderId == c.ProviderId)?.AnswerText
                    ?? string.Empty,
            "AI-COPY-DENIED");

    /// <summary>
    /// Pre runs first. Its non-null result short-circuits Write, and the task is always already
    /// completed.
    /// </summary>
    private Task<ServiceResult<AiWorkspaceSnapshot>> Mutate(CommandContext c, CancellationToken t,
        Func<AiWorkspaceState, ServiceResult<AiWorkspaceSnapshot>> a)
        => Task.FromResult(Pre(c, t) ?? Write(c, a));

    /// <summary>
    /// Like Mutate, but the delegate runs directly in Access, with no replay, tenant recheck,
    /// version check or stored result.
    /// </summary>
    private Task<ServiceResult<AiWorkspaceSnapshot>> ReadCommand(CommandContext c, CancellationToken t,
        Func<AiWorkspaceState, ServiceResult<AiWorkspaceSnapshot>> a)
        => Task.FromResult(Pre(c, t) ?? _authority.Access(c.Screen.Scope.Project, a));

    /// <summary>
    /// Bypasses Pre, so cancellation and operation id and version validity are not checked. A
    /// tenant mismatch returns the default value, which becomes a validation failure with the given
    /// code.
    /// </summary>
    private Task<ServiceResult<T>> ReadValue<T>(CommandContext c, CancellationToken t, Func<AiWorkspaceState, T> read, string code)
    {
        var denied = Authorize<T>(c.Session, c.Screen.Scope, c.RequiredCapabilityCode);
        if (denied is not null)
        {
            return Task.FromResult(denied);
        }

        var value = _authority.Access(c.Screen.Scope.Project, state => state.Seed.TenantId == c.Session.Tenant ? read(state) : default!);
        ServiceResult<T> result = EqualityComparer<T>.Default.Equals(value, default!)
            ? new ServiceValidationFailed<T>(new ServiceFailure(code, "対象を確認できません。"))
            : new ServiceSucceeded<T>(value, c.ExpectedVersion);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Checks run in order: cancellation, capability, tenant, then the operation id and expected
    /// version. It returns null when every check passes.
    /// </summary>
    private ServiceResult<AiWorkspaceSnapshot>? Pre(CommandContext c, CancellationToken t)
    {
        if (t.IsCancellationRequested)
        {
            return new ServiceCancelled<AiWorkspaceSnapshot>(new ServiceFailure("CANCELLED", "処理を取り消しました。"));
        }
        var denied = Authorize<AiWorkspaceSnapshot>(c.Session, c.Screen.Scope, c.RequiredCapabilityCode);
        if (denied is not null) return denied;
        if (_authority.Access(c.Screen.Scope.Project, state => state.Seed.TenantId != c.Session.Tenant))
            return new ServiceAuthorityUnavailable<AiWorkspaceSnapshot>(
                new ServiceFailure(
                    "AI-TENANT-MISMATCH",
                    "対象範囲が一致しません。"));
        return c.OperationId.IsValid && c.ExpectedVersion.IsValid ? null : Invalid("AI-COMMAND-INVALID", "操作情報を確認できません。");
    }

    /// <summary>
    /// Example: expected version 3 with state at 3 runs the delegate. On success the version
    /// becomes 4, and the stored and returned snapshot carries 4.
    /// </summary>
    private ServiceResult<AiWorkspaceSnapshot> Write(CommandContext c, Func<AiWorkspaceState, ServiceResult<AiWorkspaceSnapshot>> a)
        => _authority.Access(c.Screen.Scope.Project, state =>
        {
            // Replay comes before the version check because a retry carries its old expected
            // version, which would otherwise conflict after its own bump.
            if (state.Results.TryGetValue(c.OperationId.Value, out var old)) return (ServiceResult<AiWorkspaceSnapshot>)old;
            if (state.Seed.TenantId != c.Session.Tenant) return Invalid("AI-SCOPE-MISMATCH", "対象範囲が一致しません。");
            if (state.Version != c.ExpectedVersion.Value) return new ServiceConflict<AiWorkspaceSnapshot>(new ServiceFailure("VERSION-CONFLICT", "別の変更が先に保存されています。"), new EntityVersion(state.Version));
            var result = a(state);
            // The snapshot is rebuilt after the bump because the delegate's Success was built with
            // the older version.
            if (result is ServiceSucceeded<AiWorkspaceSnapshot>) { state.Version++; result = Success(state); state.Results[c.OperationId.Value] = result; }
            return result;
        });

    private ServiceResult<T>? Authorize<T>(ProgressBoard.Core.Session.ActiveSession s, ProgressBoard.Core.Identity.ResourceKey r, string c)
    {
        var d = _auth.Authorize(s, r, c);
        // The authorizer's reason is appended to an AUTH- prefix to form the failure code.
        return d.Allowed ? null : new ServiceAuthorityUnavailable<T>(new ServiceFailure("AUTH-" + d.Reason, "この操作は許可されていません。"));
    }
    /// <summary>
    /// The context summary, provider list and save flag come from the seed, and the rest comes from
    /// the mutable state.
    /// </summary>
    private static AiWorkspaceSnapshot Snap(AiWorkspaceState s) => new(s.Seed.ContextSummary, s.Provider, s.Seed.Providers, s.RequestId, s.RunState, s.Answers, s.DraftId, s.Seed.SaveAllowed, true);
    private static ServiceSucceeded<AiWorkspaceSnapshot> Success(AiWorkspaceState s) => new(Snap(s), new EntityVersion(s.Version));
    private static ServiceValidationFailed<AiWorkspaceSnapshot> Invalid(string c, string m) => new(new ServiceFailure(c, m));
    /// <summary>
    /// Each failure kind keeps its failure and, for conflicts, the current version. Any other
    /// input, including a success, becomes AuthorityUnavailable with AI-UNKNOWN.
    /// </summary>
    private static ServiceResult<TOut> Convert<TOut, TIn>(ServiceResult<TIn> r)
        => r switch
        {
            ServiceValidationFailed<TIn> v =>
                new ServiceValidationFailed<TOut>(v.Failure),
            ServiceConflict<TIn> c =>
                new ServiceConflict<TOut>(c.Failure, c.CurrentVersion),
            ServiceAuthorityUnavailable<TIn> u =>
                new ServiceAuthorityUnavailable<TOut>(u.Failure),
            ServiceCancelled<TIn> x =>
                new ServiceCancelled<TOut>(x.Failure),
            _ => new ServiceAuthorityUnavailable<TOut>(
                new ServiceFailure("AI-UNKNOWN", "処理結果を確認できません。"))
        };
}
