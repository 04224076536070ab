/*
 * Runs the queries and commands behind a per-project NotebookLM panel whose state lives in
 * NotebookLmInMemoryAuthority. Each public method first checks the session against the screen
 * scope through the capability authorizer, then reads or changes the project state inside
 * _authority.Access. Commands go through Execute, which replays cached results by operation id,
 * checks the tenant and the expected version, and increments the version on mutating successes.
 * The expected order is: preview sources, build a manifest, register a link to that manifest, open
 * it, then import a result. Importing reserves the state with a pending operation id before
 * awaiting the external publisher, then settles the state to Completed, OutcomeUnknown or a
 * failure.
 */
using System.Security.Cryptography;
using System.Text;
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.NotebookLm;

public sealed class NotebookLmAuthorityService :
    INotebookLmIntegrationQuery,
    INotebookLmIntegrationCommands
{
    /// <summary>
    /// Holds the project-keyed state; every read and write of NotebookLmAuthorityState in this
    /// class goes through its Access callback.
    /// </summary>
    private readonly NotebookLmInMemoryAuthority _authority;
    private readonly ICapabilityAuthorizer _authorizer;
    private readonly INotebookLmImportedResultPublisher _publisher;
    private readonly TimeProvider _clock;

    public NotebookLmAuthorityService(
        NotebookLmInMemoryAuthority authority,
        ICapabilityAuthorizer authorizer,
        INotebookLmImportedResultPublisher publisher,
        TimeProvider? clock = null)
    {
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _authorizer = authorizer ?? throw new ArgumentNullException(nameof(authorizer));
        _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
        // Only OpenAsync reads the clock, to set the launch expiry.
        _clock = clock ?? TimeProvider.System;
    }

    public Task<ServiceResult<NotebookLmPanelSnapshot>> GetPanelAsync(
        QueryContext context,
        CancellationToken cancellationToken)
    {
        // Unlike Execute, which returns ServiceCancelled, this query throws when cancellation is
        // requested.
        cancellationToken.ThrowIfCancellationRequested();
        ServiceResult<NotebookLmPanelSnapshot>? authorization = Authorize<NotebookLmPanelSnapshot>(
            context.Session,
            context.Screen.Scope,
            context.RequiredCapabilityCode);
        // A non-null value means access was denied, and it is returned without reading any state.
        if (authorization is not null) return Task.FromResult(authorization);
        return Task.FromResult(_authority.Access(context.Screen.Scope.Project, state =>
        {
            // The query checks only the tenant; it has no expected-version check and no cached
            // replay.
            if (state.Seed.TenantId != context.Session.Tenant)
            {
                return Validation<NotebookLmPanelSnapshot>(
                    "NLM-SCOPE-MISMATCH",
                    "対象範囲が一致しません。");
            }
            return new ServiceSucceeded<NotebookLmPanelSnapshot>(
                Snapshot(state),
                new EntityVersion(state.Version));
        }));
    }

    public Task<ServiceResult<IReadOnlyList<NotebookLmSourcePreviewItem>>> PreviewSourcesAsync(
        PreviewNotebookLmSourcesCommand command,
        CancellationToken cancellationToken)
    {
        return Execute(command.Context, cancellationToken, state =>
        {
            // A disabled seed rejects the preview. The call is read-only, but Execute still caches
            // the success, so the same operation id returns the same list later.
            if (!state.Seed.Enabled)
            {
                return Validation<IReadOnlyList<NotebookLmSourcePreviewItem>>(
                    "NLM-DISABLED",
                    "NotebookLMオプションは無効です。");
            }
            return new ServiceSucceeded<IReadOnlyList<NotebookLmSourcePreviewItem>>(
                state.Seed.Sources.Where(item => item.Allowed).ToArray(),
                new EntityVersion(state.Version));
        }, mutate: false);
    }

    public Task<ServiceResult<NotebookLmManifestView>> CreateManifestAsync(
        CreateNotebookLmManifestCommand command,
        CancellationToken cancellationToken)
    {
        return Execute(command.Context, cancellationToken, state =>
        {
            if (state.State == NotebookLmConnectionState.OutcomeUnknown)
            {
                return Validation<NotebookLmManifestView>(
                    "NLM-OUTCOME-UNKNOWN",
                    "結果確認が終わるまで再登録できません。");
            }
            // Selection walks the seed sources, so unknown or disallowed ids are dropped silently
            // and ids repeated in SelectedSourceIds do not produce duplicate entries.
            NotebookLmSourcePreviewItem[] selected = state.Seed.Sources
                .Where(item => item.Allowed && command.SelectedSourceIds.Contains(item.SourceId))
                .ToArray();
            if (selected.Length == 0)
            {
                return Validation<NotebookLmManifestView>(
                    "NLM-SOURCE-REQUIRED",
                    "連携対象を選択してください。");
            }
            // For example, with ConfiguredLimit 3, picking four allowed sources fails with
            // NLM-LIMIT, while three passes.
            if (selected.Length > state.Seed.ConfiguredLimit)
            {
                return Validation<NotebookLmManifestView>(
                    "NLM-LIMIT",
                    "契約上限を超えています。");
            }
            // The label uses Version + 1 because Execute increments the version after this
            // success. Version 4 gives "v5" and a returned version of 5. The new manifest replaces
            // the old one, so earlier manifest ids then fail in RegisterLinkAsync.
            state.Manifest = new NotebookLmManifestView(
                new NotebookLmManifestId(Guid.NewGuid()),
                $"v{state.Version + 1}",
                selected);
            return new ServiceSucceeded<NotebookLmManifestView>(
                state.Manifest,
                new EntityVersion(state.Version));
        });
    }

    public Task<ServiceResult<NotebookLmPanelSnapshot>> RegisterLinkAsync(
        RegisterNotebookLmLinkCommand command,
        CancellationToken cancellationToken)
    {
        return Execute(command.Context, cancellationToken, state =>
        {
            if (state.State == NotebookLmConnectionState.OutcomeUnknown)
            {
                return Validation<NotebookLmPanelSnapshot>(
                    "NLM-OUTCOME-UNKNOWN",
                    "登録結果が不明なため自動再登録できません。");
            }
            // Only the id of the most recently created manifest passes this check.
            if (state.Manifest?.ManifestId != command.ManifestId)
            {
                return Validation<NotebookLmPanelSnapshot>(
                    "NLM-MANIFEST-STALE",
                    "連携用一覧を作り直してください。");
            }
            // Length is checked before trimming. A whitespace-only reference is rejected, and a
            // 512-character reference with padding is accepted.
            if (string.IsNullOrWhiteSpace(command.UserEnteredNotebookReference) ||
                command.UserEnteredNotebookReference.Length > 512)
            {
                return Validation<NotebookLmPanelSnapshot>(
                    "NLM-REFERENCE-INVALID",
                    "Notebook参照を確認してください。");
            }
            // A fresh link id is issued on every registration, so link ids from earlier
            // registrations no longer pass OpenAsync or ImportResultAsync. Only the SHA-256 hex of
            // the trimmed reference is kept.
            state.LinkId = new NotebookLmLinkId(Guid.NewGuid());
            state.LinkReferenceHash = Hash(command.UserEnteredNotebookReference.Trim());
            state.State = NotebookLmConnectionState.Ready;
            return new ServiceSucceeded<NotebookLmPanelSnapshot>(
                Snapshot(state),
                new EntityVersion(state.Version));
        });
    }

    public Task<ServiceResult<NotebookLmLaunchDescriptor>> OpenAsync(
        OpenNotebookLmCommand command,
        CancellationToken cancellationToken)
    {
        return Execute(command.Context, cancellationToken, state =>
        {
            // Opening requires the Ready state and the current link id. A Completed import leaves
            // the state no longer Ready, so the link must be registered again before it can be
            // opened.
            if (state.State != NotebookLmConnectionState.Ready ||
                state.LinkId != command.LinkId)
            {
                return Validation<NotebookLmLaunchDescriptor>(
                    "NLM-NOT-READY",
                    "NotebookLM連携を確認してください。");
            }
            // 24 random bytes become a 48-character uppercase hex nonce. It is not stored in
            // state, and the call does not mutate anything.
            string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            return new ServiceSucceeded<NotebookLmLaunchDescriptor>(
                new NotebookLmLaunchDescriptor(
                    command.LinkId,
                    nonce,
                    _clock.GetUtcNow().AddMinutes(5)),
                new EntityVersion(state.Version));
        }, mutate: false);
    }

    public async Task<ServiceResult<NotebookLmPanelSnapshot>> ImportResultAsync(
        ImportNotebookLmResultCommand command,
        CancellationToken cancellationToken)
    {
        // The preflight reuses Execute without bumping the version, to get authorization, tenant,
        // version and content checks. Its success is cached under the UnitValue key, so a retry
        // with the same operation id skips these checks and relies on the reservation step below.
        ServiceResult<UnitValue> preflight = await Execute(
            command.Context,
            cancellationToken,
            state =>
        {
            if (state.State == NotebookLmConnectionState.OutcomeUnknown)
            {
                return Validation<UnitValue>(
                    "NLM-OUTCOME-UNKNOWN",
                    "結果確認が終わるまで再取込できません。");
            }
            if (state.LinkId != command.LinkId)
            {
                return Validation<UnitValue>(
                    "NLM-LINK-MISMATCH",
                    "Notebook連携先が一致しません。");
            }
            // Hash yields uppercase hex, and FixedEquals compares ASCII bytes exactly.
            // ContentSha256 therefore matches only when it is the uppercase 64-character hex of
            // ResultBytes.
            if (command.ResultBytes.IsEmpty ||
                !FixedEquals(Hash(command.ResultBytes.Span), command.ContentSha256))
            {
                return Validation<UnitValue>(
                    "NLM-CONTENT-HASH",
                    "成果物の内容を確認できません。");
            }
            return new ServiceSucceeded<UnitValue>(
                UnitValue.Value,
                new EntityVersion(state.Version));
        },
            mutate: false).ConfigureAwait(false);
        if (preflight is not ServiceSucceeded<UnitValue>)
        {
            return ConvertFailure<NotebookLmPanelSnapshot, UnitValue>(preflight);
        }
        // The reservation runs in a separate Access, so the state is checked again: the version
        // must still equal the expected one, no import may be pending, and the outcome must be
        // known. Bumping the version makes other commands that carry the old expected version
        // conflict while the publish is awaited.
        bool reserved = _authority.Access(command.Context.Screen.Scope.Project, state =>
        {
            if (state.Version != command.Context.ExpectedVersion.Value ||
                state.PendingImportOperationId is not null ||
                state.State == NotebookLmConnectionState.OutcomeUnknown)
            {
                return false;
            }
            state.PendingImportOperationId = command.Context.OperationId.Value;
            state.Version++;
            return true;
        });
        if (!reserved)
        {
            // A retry of an import that already succeeded fails the reservation because the
            // version has moved on. It then gets the cached snapshot, since only successes are
            // stored under this key.
            ServiceResult<NotebookLmPanelSnapshot>? replay = _authority.Access(
                command.Context.Screen.Scope.Project,
                state => state.OperationResults.TryGetValue(
                    nameof(NotebookLmPanelSnapshot) + ":" + command.Context.OperationId.Value,
                    out object? cached)
                        ? (ServiceResult<NotebookLmPanelSnapshot>)cached!
                        : null);
            if (replay is not null) return replay;
            // This result also covers a version mismatch and the OutcomeUnknown state, not only a
            // pending import.
            return Validation<NotebookLmPanelSnapshot>(
                "NLM-IMPORT-IN-FLIGHT",
                "取込処理中または結果確認中です。");
        }
        ServiceResult<UnitValue> published;
        try
        {
            // The publisher is awaited outside any Access callback. The pending operation id is
            // what fences the state during this gap.
            published = await _publisher.PublishAsync(
                command.Context,
                command.ResultDisplayName,
                command.ResultBytes,
                command.ContentSha256,
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // On an exception the reservation is released only if this operation still owns it.
            // The bumped version is not rolled back, and the exception is rethrown.
            _authority.Access(command.Context.Screen.Scope.Project, state =>
            {
                if (state.PendingImportOperationId == command.Context.OperationId.Value)
                {
                    state.PendingImportOperationId = null;
                }
                return true;
            });
            throw;
        }
        return _authority.Access(command.Context.Screen.Scope.Project, state =>
        {
            // If ownership of the reservation changed during the publish, a conflict is returned
            // and the state is left unchanged.
            if (state.PendingImportOperationId != command.Context.OperationId.Value)
            {
                return new ServiceConflict<NotebookLmPanelSnapshot>(
                    new ServiceFailure(
                        "NLM-FENCE",
                        "取込処理の所有権が変わりました。"),
                    new EntityVersion(state.Version));
            }
            state.PendingImportOperationId = null;
            // Version trace for a successful import: expected 7, reservation makes it 8, and
            // completion makes it 9. The snapshot carries 9 and is cached for replay.
            if (published is ServiceSucceeded<UnitValue>)
            {
                state.ImportReceipt = command.Context.OperationId.Value;
                state.State = NotebookLmConnectionState.Completed;
                state.Version++;
                ServiceSucceeded<NotebookLmPanelSnapshot> success =
                    new(Snapshot(state), new EntityVersion(state.Version));
                state.OperationResults[
                    nameof(NotebookLmPanelSnapshot) + ":" + command.Context.OperationId.Value] =
                        success;
                return success;
            }
            if (published is ServiceAuthorityUnavailable<UnitValue>)
            {
                // An unavailable publisher leaves the outcome unknown. CreateManifestAsync,
                // RegisterLinkAsync and ImportResultAsync then refuse to proceed.
                state.State = NotebookLmConnectionState.OutcomeUnknown;
                state.Version++;
                return Validation<NotebookLmPanelSnapshot>(
                    "NLM-OUTCOME-UNKNOWN",
                    "取込結果を確認するまで再実行できません。");
            }
            // Other publish failures still advance the version. They are converted but not cached.
            state.Version++;
            return ConvertFailure<NotebookLmPanelSnapshot, UnitValue>(published);
        });
    }

    /// <summary>
    /// Runs the shared command pipeline. Cancellation, authorization and the validity of the
    /// operation id and expected version are checked before state is touched. Inside Access, the
    /// cached result for the operation id is looked up before the tenant and version checks, so a
    /// retry after success returns the original result even though the version has since advanced.
    /// </summary>
    private Task<ServiceResult<T>> Execute<T>(
        CommandContext context,
        CancellationToken cancellationToken,
        Func<NotebookLmAuthorityState, ServiceResult<T>> action,
        bool mutate = true)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult<ServiceResult<T>>(
                new ServiceCancelled<T>(new ServiceFailure(
                    "CANCELLED",
                    "処理を取り消しました。")));
        }
        ServiceResult<T>? authorization = Authorize<T>(
            context.Session,
            context.Screen.Scope,
            context.RequiredCapabilityCode);
        if (authorization is not null) return Task.FromResult(authorization);
        if (!context.OperationId.IsValid || !context.ExpectedVersion.IsValid)
        {
            return Task.FromResult<ServiceResult<T>>(
                Validation<T>(
                    "NLM-COMMAND-INVALID",
                    "操作情報を確認できません。"));
        }
        return Task.FromResult(_authority.Access(context.Screen.Scope.Project, state =>
        {
            // Including the result type name keeps different commands that share an operation id
            // apart, for example "NotebookLmManifestView:" versus "UnitValue:".
            string key = typeof(T).Name + ":" + context.OperationId.Value;
            if (state.OperationResults.TryGetValue(key, out object? existing))
            {
                return (ServiceResult<T>)existing;
            }
            if (state.Seed.TenantId != context.Session.Tenant)
            {
                return Validation<T>(
                    "NLM-SCOPE-MISMATCH",
                    "対象範囲が一致しません。");
            }
            // This is the optimistic concurrency check. A caller holding version 5 when the state
            // is at 6 gets a conflict that reports version 6.
            if (state.Version != context.ExpectedVersion.Value)
            {
                return new ServiceConflict<T>(new ServiceFailure(
                    "VERSION-CONFLICT",
                    "別の変更が先に保存されています。"),
                new EntityVersion(state.Version));
            }
            ServiceResult<T> result = action(state);
            if (result is ServiceSucceeded<T> success)
            {
                // With mutate false the version stays put. The success is rebuilt with the current
                // version so the cached result and the returned result agree. Failures are never
                // cached, so they can be retried under the same id.
                if (mutate) state.Version++;
                result = new ServiceSucceeded<T>(
                    success.Value,
                    new EntityVersion(state.Version));
                state.OperationResults[key] = result;
            }
            return result;
        }));
    }

    /// <summary>
    /// Returns null when the decision allows the call. A denial becomes an authority-unavailable
    /// result whose code is "AUTH-" followed by the decision reason.
    /// </summary>
    private ServiceResult<T>? Authorize<T>(
        ActiveSession session,
        Core.Identity.ResourceKey resource,
        string capability)
    {
        AuthorizationDecision decision = _authorizer.Authorize(
            session,
            resource,
            capability);
        return decision.Allowed
            ? null
            : new ServiceAuthorityUnavailable<T>(
                new ServiceFailure($"AUTH-{decision.Reason}", "この操作は許可されていません。"));
    }

    /// <summary>
    /// The label depends only on whether a link exists. The two Enabled-based flags and the
    /// manifest flag turn off in OutcomeUnknown, and the last two flags are true only in the Ready
    /// state.
    /// </summary>
    private static NotebookLmPanelSnapshot Snapshot(NotebookLmAuthorityState state) =>
        new(
            state.State,
            state.LinkId,
            state.LinkId is null ? "未登録" : "登録済みNotebook",
            "Project資料",
            string.Empty,
            state.Seed.Enabled,
            state.Seed.Enabled && state.State != NotebookLmConnectionState.OutcomeUnknown,
            state.Manifest is not null &&
                state.State != NotebookLmConnectionState.OutcomeUnknown,
            state.State == NotebookLmConnectionState.Ready,
            state.State == NotebookLmConnectionState.Ready);

    private static ServiceResult<T> Validation<T>(string code, string message) =>
        new ServiceValidationFailed<T>(new ServiceFailure(code, message));

    /// <summary>
    /// Encodes the text as UTF-8 and returns the SHA-256 digest as 64 uppercase hex characters.
    /// </summary>
    private static string Hash(string value) =>
        Hash(Encoding.UTF8.GetBytes(value));

    private static string Hash(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));

    private static bool FixedEquals(string left, string right)
    {
        // The length check returns early on a mismatch. For equal lengths, FixedTimeEquals takes
        // the same time whatever position first differs.
        return left.Length == right.Length &&
            CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(left),
                Encoding.ASCII.GetBytes(right));
    }

    /// <summary>
    /// Re-types a failed result while keeping its failure details and, for conflicts, the current
    /// version. Any other result, including a success, becomes an NLM-UNKNOWN unavailable result.
    /// </summary>
    private static ServiceResult<TOut> ConvertFailure<TOut, TIn>(
        ServiceResult<TIn> result)
    {
        return result switch
        {
            ServiceValidationFailed<TIn> validation =>
                new ServiceValidationFailed<TOut>(validation.Failure),
            ServiceConflict<TIn> conflict =>
                new ServiceConflict<TOut>(conflict.Failure, conflict.CurrentVersion),
            ServiceAuthorityUnavailable<TIn> unavailable =>
                new ServiceAuthorityUnavailable<TOut>(unavailable.Failure),
            ServiceCancelled<TIn> cancelled =>
                new ServiceCancelled<TOut>(cancelled.Failure),
            _ => new ServiceAuthorityUnavailable<TOut>(new ServiceFailure(
                "NLM-UNKNOWN",
                "処理結果を確認できません。"))
        };
    }
}
