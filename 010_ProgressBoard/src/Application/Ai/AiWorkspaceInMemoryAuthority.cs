/*
 * Holds per-project AI workspace state in memory, built once from seeds and reached only through
 * Access, which looks the project up and runs a caller's callback under one shared lock. The
 * command records carry a command context plus the identifiers that handlers use to select that
 * state.
 */
using System.Linq;
using System.Security.Cryptography;
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Ai;

public sealed record CompareAiAnswersCommand(CommandContext Context, AiRequestId RequestId);
public sealed record PreviewGeneratedDraftCommand(CommandContext Context, GeneratedDraftId DraftId);
public sealed record SaveGeneratedDraftCommand(CommandContext Context, GeneratedDraftId DraftId, ResourceId SaveScopeId);
public sealed record DownloadGeneratedDraftCommand(CommandContext Context, GeneratedDraftId DraftId);
public sealed record CopyAiAnswerCommand(CommandContext Context, AiRequestId RequestId, AiProviderId ProviderId);
public sealed record AiWorkspaceSeed(TenantId TenantId, ResourceId ProjectId, EntityVersion Version, string ContextSummary, IReadOnlyList<AiProviderOption> Providers, bool SaveAllowed);
internal sealed class AiWorkspaceState
{
    public required AiWorkspaceSeed Seed { get; init; }
    public long Version { get; set; }
    public AiProviderId? Provider { get; set; }
    public AiRequestId? RequestId { get; set; }
    public AiRunState RunState { get; set; }
    public IReadOnlyList<AiAnswerView> Answers { get; set; } = Array.Empty<AiAnswerView>();
    public GeneratedDraftId? DraftId { get; set; }
    public ReadOnlyMemory<byte> DraftBytes { get; set; }
    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive and culture-independent.
    /// </summary>
    public Dictionary<string, object> Results { get; } = new(StringComparer.Ordinal);
    public string? PendingRunOperationId { get; set; }
    public string? RunReceipt { get; set; }
    public string? PendingSaveOperationId { get; set; }
    public string? SaveReceipt { get; set; }
}
public sealed class AiWorkspaceInMemoryAuthority
{
    private readonly Dictionary<ResourceId, AiWorkspaceState> _states;
    private readonly object _sync = new();
    /// <summary>
    /// ToDictionary throws ArgumentException if two seeds share a ProjectId; each state starts at
    /// the seed's Version.Value.
    /// </summary>
    public AiWorkspaceInMemoryAuthority(IEnumerable<AiWorkspaceSeed> seeds) { _states = seeds.ToDictionary(x => x.ProjectId, x => new AiWorkspaceState { Seed = x, Version = x.Version.Value }); }
    /// <summary>
    /// One lock guards every project, so callbacks for different projects also run one at a time;
    /// an unknown id throws KeyNotFoundException before the callback runs.
    /// </summary>
    internal T Access<T>(ResourceId id, Func<AiWorkspaceState, T> action) { lock (_sync) { if (!_states.TryGetValue(id, out var state)) throw new KeyNotFoundException("AI workspace was not found."); return action(state); } }
}
