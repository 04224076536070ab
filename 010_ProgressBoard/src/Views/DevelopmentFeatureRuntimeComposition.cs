/*
 * Builds each development feature view in three steps. It wraps a single seed in an in-memory
 * authority, puts an authority service over that store with the injected authorizer and
 * collaborators, and hands the service to UserFeatureViewCompositions as both the query side and
 * the command side. The calendar, NotebookLM and AI methods all follow this store, service, view
 * sequence. The external-order path instead takes a host that is already active. It returns a
 * ready result around that host, or a not-ready result with a fixed code when no host is given.
 */
using System;
using System.Collections.Generic;
using ProgressBoard.Application.Ai;
using ProgressBoard.Application.Calendar;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.NotebookLm;
using ProgressBoard.Application.UiAdapters;
using ProgressBoard.Core.Session;
using ProgressBoard.ViewModels.Ai;
using ProgressBoard.ViewModels.Calendar;
using ProgressBoard.ViewModels.NotebookLm;
using ProgressBoard.Views.Ai;
using ProgressBoard.Views.Calendar;
using ProgressBoard.Views.ExternalOrder;
using ProgressBoard.Views.NotebookLm;

namespace ProgressBoard.Views;

/// <summary>
/// Development composition that backs the user feature views with in-memory
/// authorities. Authorization, planners, publishers and commands are injected.
/// </summary>
public static class DevelopmentFeatureRuntimeComposition
{
    /// <summary>
    /// Only the seed and the three injected collaborators are checked here. A null context or
    /// commands is rejected later by UserFeatureViewCompositions.CreateCalendar, after the store
    /// and service have already been built.
    /// </summary>
    public static CalendarFeatureView CreateCalendar(
        CalendarWorkspaceSeed seed,
        ICapabilityAuthorizer authorizer,
        ICalendarProposalPlanner planner,
        ICalendarProposalAtomicPublisher publisher,
        Func<QueryContext> context,
        CalendarUiCommandFactories commands)
    {
        ArgumentNullException.ThrowIfNull(seed);
        ArgumentNullException.ThrowIfNull(authorizer);
        ArgumentNullException.ThrowIfNull(planner);
        ArgumentNullException.ThrowIfNull(publisher);
        // The collection expression gives the store exactly one seed, so the workspace starts from
        // that seed alone.
        var store = new CalendarWorkspaceInMemoryAuthority([seed]);
        var service = new CalendarWorkspaceAuthorityService(
            store, authorizer, planner, publisher);
        // The same service instance is passed twice, once as the query interface and once as the
        // command interface.
        return UserFeatureViewCompositions.CreateCalendar(
            service, service, context, commands);
    }

    public static NotebookLmFeatureView CreateNotebookLm(
        NotebookLmAuthoritySeed seed,
        ICapabilityAuthorizer authorizer,
        INotebookLmImportedResultPublisher publisher,
        Func<QueryContext> context,
        NotebookLmUiCommandFactories commands,
        TimeProvider? clock = null,
        Action<IReadOnlyList<NotebookLmSourcePreviewItem>>? previewReady = null,
        Action<NotebookLmManifestView>? manifestReady = null,
        Action<NotebookLmLaunchDescriptor>? launchReady = null)
    {
        ArgumentNullException.ThrowIfNull(seed);
        ArgumentNullException.ThrowIfNull(authorizer);
        ArgumentNullException.ThrowIfNull(publisher);
        var store = new NotebookLmInMemoryAuthority([seed]);
        // The clock is passed through as given, including null. The three ready callbacks are
        // optional and go straight to the adapter.
        var service = new NotebookLmAuthorityService(
            store, authorizer, publisher, clock);
        return UserFeatureViewCompositions.CreateNotebookLm(
            service, service, context, commands,
            previewReady, manifestReady, launchReady);
    }

    public static AiFeatureView CreateAiWorkspace(
        AiWorkspaceSeed seed,
        ICapabilityAuthorizer authorizer,
        IAiPreviewRunner runner,
        IAiGeneratedDraftPublisher publisher,
        Func<QueryContext> context,
        AiWorkspaceUiCommandFactories commands,
        Action close,
        Action<ReadOnlyMemory<byte>>? downloadReady = null,
        Action<string>? copyReady = null)
    {
        ArgumentNullException.ThrowIfNull(seed);
        ArgumentNullException.ThrowIfNull(authorizer);
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(publisher);
        var store = new AiWorkspaceInMemoryAuthority([seed]);
        var service = new AiWorkspaceAuthorityService(
            store, authorizer, runner, publisher);
        // As with the calendar, context, commands and close are null-checked downstream rather
        // than here.
        return UserFeatureViewCompositions.CreateAiWorkspace(
            service, service, context, commands, close,
            downloadReady, copyReady);
    }

    /// <summary>
    /// Returns the external-order view when an active host is supplied;
    /// otherwise reports a neutral unavailable state.
    /// </summary>
    public static ExternalOrderDevelopmentResult CreateExternalOrder(
        ExternalOrderPanelHostActive? active)
    {
        // A null host yields the not-ready result with a fixed code instead of throwing, so
        // callers branch on the result type.
        return active is null
            ? new ExternalOrderDevelopmentNotReady(
                "EXTERNAL_ORDER_AUTHORITY_NOT_CONNECTED")
            : new ExternalOrderDevelopmentReady(
                UserFeatureViewCompositions.CreateExternalOrder(active));
    }
}

/// <summary>
/// Closed set of two outcomes for CreateExternalOrder; callers pattern-match on the NotReady or
/// Ready record.
/// </summary>
public abstract record ExternalOrderDevelopmentResult;

public sealed record ExternalOrderDevelopmentNotReady(string Code)
    : ExternalOrderDevelopmentResult;

public sealed record ExternalOrderDevelopmentReady(
    ExternalOrderFeatureView View) : ExternalOrderDevelopmentResult;
