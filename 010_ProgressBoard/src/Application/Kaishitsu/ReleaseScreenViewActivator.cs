/*
 * Builds instances of screen types from nothing but their Type, so views can be opened without
 * real services. Two types get hand-written constructor calls. Any other type is tried through its
 * public constructors, fewest parameters first, with each argument filled by ValueFor. ValueFor
 * returns fixed proof values for known domain types, inert commands, no-op delegates and empty
 * collections. Otherwise it recursively builds the parameter type, tracking the types in progress
 * so a cycle ends in null. Nested stub classes answer the service interfaces with fixed results or
 * faulted tasks.
 */
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Input;

namespace ProgressBoard.Application.Kaishitsu;

public static class ReleaseScreenViewActivator
{
    /// <summary>
    /// If no public constructor succeeds, throws InvalidOperationException with the last failure as
    /// its inner exception. A type with no public constructors gets that error with a null inner
    /// exception.
    /// </summary>
    public static object Create(Type type)
    {
        if (type == typeof(PersonalScheduleEntryWindow))
            return new PersonalScheduleEntryWindow(
                "SCR-016",
                DateTime.Today,
                ["runtime-proof"],
                "runtime-proof",
                _ => null,
                null);
        if (type == typeof(CalendarView))
        {
            // Each call makes a new folder under the temp path, named by a fresh GUID, so the
            // calendar, settings and ics paths given to the view are unique to this call.
            var folder = Path.Combine(Path.GetTempPath(), "brilevio-pm-calendar-proof", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var data = new BoardData { Projects = [ProofProject()] };
            return new CalendarView(data, ProgressStepSettings.Default(), null, null, Path.Combine(folder, "calendar.json"), Path.Combine(folder, "settings.json"), Path.Combine(folder, "calendar.ics"), ProofWeatherProvider.Instance, null);
        }
        Exception? lastFailure = null;
        // The simplest constructor is tried first. For a type with (string) and (string, ICommand)
        // constructors, the first attempt is ("runtime-proof"). Arguments may be null where
        // ValueFor cannot build a value.
        foreach (var constructor in type.GetConstructors().OrderBy(x => x.GetParameters().Length))
        {
            try
            {
                // Each attempt starts with an empty set of types under construction.
                var seen = new HashSet<Type>();
                return constructor.Invoke(constructor.GetParameters().Select(p => ValueFor(p.ParameterType, seen)).ToArray());
            }
            catch (TargetInvocationException exception) { lastFailure = exception.InnerException ?? exception; }
            catch (ArgumentException exception) { lastFailure = exception; }
        }
        throw new InvalidOperationException("RELEASE_SCREEN_DI_CREATE_FAILED:" + (type.FullName ?? type.Name), lastFailure);
    }

    /// <summary>
    /// Check order matters. Known types come before the generic rules, and enums come before
    /// IsValueType, so an enum gets the first entry of Enum.GetValues rather than a zero that may
    /// be undefined. Every Guid parameter receives ProofMajorId.
    /// </summary>
    private static object? ValueFor(Type type, ISet<Type> seen)
    {
        if (type == typeof(string)) return "runtime-proof";
        if (type == typeof(Guid)) return ProofMajorId;
        if (type == typeof(ProjectData)) return ProofProject();
        if (type == typeof(ProgressStepSettings)) return ProgressStepSettings.Default();
        if (type == typeof(ProjectScheduleScope)) return ProjectScheduleScope.ForProject(ProofProjectId);
        if (type == typeof(ProjectMajorEntry)) return ProofMajor();
        if (type == typeof(ProjectMiddleEntry)) return ProofMiddle();
        if (type == typeof(ProjectSmallTaskEntry)) return ProofSmallTask();
        if (type == typeof(ICommand)) return DisabledProofCommand.Instance;
        if (type == typeof(ProgressBoard.ViewModels.ExternalOrder.ExternalOrderPanelWorkspaceAdapter))
            return ProofExternalOrderAdapter();
        if (type == typeof(DateTime)) return DateTime.UnixEpoch;
        if (type == typeof(DateTimeOffset)) return DateTimeOffset.UnixEpoch;
        if (type == typeof(CancellationToken)) return CancellationToken.None;
        if (type.IsEnum) return Enum.GetValues(type).GetValue(0);
        if (type.IsValueType) return Activator.CreateInstance(type);
        // Any delegate type becomes a compiled no-op from CreateDelegate.
        if (typeof(Delegate).IsAssignableFrom(type)) return CreateDelegate(type);
        if (type.IsArray) return Array.CreateInstance(type.GetElementType()!, 0);
        if (type.IsGenericType)
        {
            var generic = type.GetGenericTypeDefinition();
            // Only these four interfaces map to an empty List<T>. Other generic types, such as a
            // dictionary, fall through to the constructor path below.
            if (generic == typeof(IEnumerable<>) || generic == typeof(IReadOnlyList<>) || generic == typeof(IList<>) || generic == typeof(ICollection<>))
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetGenericArguments()[0]));
        }
        // Returns null for interfaces, abstract types, and types already being built higher in the
        // recursion. For example, A(B) with B(A) yields A(B(null)).
        if (type.IsInterface || type.IsAbstract || !seen.Add(type)) return null;
        try
        {
            var constructor = type.GetConstructors().OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            // Only the constructor with the fewest parameters is tried, with no fallback, and any
            // failure becomes null. The finally block removes the type from the set, so a later
            // sibling parameter of the same type can still be built.
            return constructor is null ? null : constructor.Invoke(constructor.GetParameters().Select(p => ValueFor(p.ParameterType, seen)).ToArray());
        }
        catch { return null; }
        finally { seen.Remove(type); }
    }

    /// <summary>
    /// Compiles a lambda over the Invoke method's parameters that returns the default of its return
    /// type. Func&lt;int, string&gt; returns null, and an Action does nothing.
    /// </summary>
    private static Delegate CreateDelegate(Type type)
    {
        var invoke = type.GetMethod("Invoke")!;
        var parameters = invoke.GetParameters().Select(x => Expression.Parameter(x.ParameterType)).ToArray();
        var body = invoke.ReturnType == typeof(void) ? Expression.Empty() : Expression.Default(invoke.ReturnType);
        return Expression.Lambda(type, body, parameters).Compile();
    }

    /// <summary>
    /// These ids keep the proof graph consistent. ProjectScheduleScope.ForProject and ProofProject
    /// share ProofProjectId, and the major, middle and task ids match the entries nested in the
    /// hierarchy.
    /// </summary>
    private static readonly Guid ProofProjectId = Guid.Parse("0a3d9d4e-2df4-4cc0-8e79-d3d2e4c96841");
    private static readonly Guid ProofMajorId = Guid.Parse("0b3d9d4e-2df4-4cc0-8e79-d3d2e4c96841");
    private static readonly Guid ProofMiddleId = Guid.Parse("0c3d9d4e-2df4-4cc0-8e79-d3d2e4c96841");
    /// <summary>
    /// Each call builds a new object graph. The hierarchy is serialized into AdditionalData under a
    /// fixed key, holding a ProofMajor with its middle and small task.
    /// </summary>
    private static ProjectData ProofProject() => new()
    {
        ProjectId = ProofProjectId,
        Name = "runtime-proof project",
        ProjectNumber = "RUNTIME-PROOF",
        Status = "進行中",
        EndDate = "2026-12-31",
        AdditionalData = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal)
        {
            ["NWS階層_v1"] = System.Text.Json.JsonSerializer.SerializeToElement(new ProjectHierarchyState { Majors = [ProofMajor()] }),
        },
    };
    private static ProjectMajorEntry ProofMajor() => new() { MajorId = ProofMajorId, Name = "runtime-proof major", DisplayOrder = 1, LegacyStepId = "runtime-proof-major", Middles = [ProofMiddle()] };
    private static ProjectMiddleEntry ProofMiddle() => new() { MiddleId = ProofMiddleId, Name = "runtime-proof middle", DisplayOrder = 1, SmallTasks = [ProofSmallTask()] };
    private static ProjectSmallTaskEntry ProofSmallTask() => new() { SmallTaskId = Guid.Parse("0d3d9d4e-2df4-4cc0-8e79-d3d2e4c96841"), Name = "runtime-proof task", DisplayOrder = 1 };
    /// <summary>
    /// Wires the adapter with four disabled commands, an authorizer that allows everything, a
    /// reader returning null, an epoch clock, and a query whose methods fail.
    /// </summary>
    private static ProgressBoard.ViewModels.ExternalOrder.ExternalOrderPanelWorkspaceAdapter ProofExternalOrderAdapter()
    {
        var model = new ProgressBoard.ViewModels.ExternalOrder.ExternalOrderPanelViewModel(DisabledProofCommand.Instance, DisabledProofCommand.Instance, DisabledProofCommand.Instance, DisabledProofCommand.Instance);
        var deliveryService = new ProgressBoard.Application.ExternalOrder.GetExternalOrderDeliveryStatusService(new ProofAllowAuthorizer(), new ProofDeliveryReader(), new ProofClock());
        return new ProgressBoard.ViewModels.ExternalOrder.ExternalOrderPanelWorkspaceAdapter(new ProgressBoard.Application.ExternalOrder.GetExternalOrderPanelWorkspaceService(new ProofExternalOrderQuery(), deliveryService), model);
    }

    /// <summary>
    /// CanExecute always returns false, and the event accessors discard subscribers, so no handler
    /// is stored and Execute does nothing.
    /// </summary>
    private sealed class DisabledProofCommand : ICommand
    {
        public static readonly DisabledProofCommand Instance = new();
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => false;
        public void Execute(object? parameter) { }
    }

    /// <summary>
    /// Returns Allow for every session, resource and capability code.
    /// </summary>
    private sealed class ProofAllowAuthorizer : ProgressBoard.Core.Session.ICapabilityAuthorizer
    {
        public ProgressBoard.Core.Session.AuthorizationDecision Authorize(ProgressBoard.Core.Session.ActiveSession session, ProgressBoard.Core.Identity.ResourceKey resource, string capabilityCode)
            => ProgressBoard.Core.Session.AuthorizationDecision.Allow;
    }

    private sealed class ProofClock : ProgressBoard.Application.ExternalOrder.IExternalOrderServerClock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UnixEpoch;
    }

    /// <summary>
    /// Returns a completed result with a false flag and a fixed message, without any call outward.
    /// </summary>
    private sealed class ProofWeatherProvider : ICalendarWeatherProvider
    {
        public static readonly ProofWeatherProvider Instance = new();
        public Task<CalendarWeatherResult> GetAsync(string region, CancellationToken cancellationToken) =>
            Task.FromResult(new CalendarWeatherResult(false, "", "runtime proofでは天気通信を行いません。"));
    }

    private sealed class ProofDeliveryReader : ProgressBoard.Application.ExternalOrder.IExternalOrderDeliveryStatusReader
    {
        public Task<ProgressBoard.Domain.ExternalOrder.ExternalOrderDeliveryStatusAuthority?> ReadAsync(ProgressBoard.Core.Identity.TenantId tenantId, ProgressBoard.Core.Identity.ResourceId projectId, Guid orderId, CancellationToken cancellationToken)
            => Task.FromResult<ProgressBoard.Domain.ExternalOrder.ExternalOrderDeliveryStatusAuthority?>(null);
    }

    /// <summary>
    /// Both methods return already-faulted tasks, so awaiting either one throws
    /// InvalidOperationException.
    /// </summary>
    private sealed class ProofExternalOrderQuery : ProgressBoard.Application.ExternalOrder.IExternalOrderQuery
    {
        public Task<ProgressBoard.Application.Common.ServiceResult<ProgressBoard.Application.ExternalOrder.ExternalOrderPanelSnapshot>> GetPanelAsync(ProgressBoard.Application.Common.QueryContext context, CancellationToken cancellationToken)
            => Task.FromException<ProgressBoard.Application.Common.ServiceResult<ProgressBoard.Application.ExternalOrder.ExternalOrderPanelSnapshot>>(new InvalidOperationException("proof query is intentionally not invoked"));
        public Task<ProgressBoard.Application.Common.ServiceResult<IReadOnlyList<ProgressBoard.Application.ExternalOrder.ExternalSupplierCandidate>>> GetSupplierCandidatesAsync(ProgressBoard.Application.Common.QueryContext context, CancellationToken cancellationToken)
            => Task.FromException<ProgressBoard.Application.Common.ServiceResult<IReadOnlyList<ProgressBoard.Application.ExternalOrder.ExternalSupplierCandidate>>>(new InvalidOperationException("proof query is intentionally not invoked"));
    }
}
