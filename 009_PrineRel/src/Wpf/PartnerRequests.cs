/*
 * Immutable positional records hold the inputs for drafts, prompts, partner selection, peer
 * registration and paged imports; equality is by value.
 */
namespace PrineRel.Wpf;

public sealed record DraftRequest(string Body, string? ExpectedVersion = null);

public sealed record CustomerPromptRequest(string Text);

public sealed record PartnerSelectionRequest(
    string? PartnerId,
    string BranchId,
    string ContactId,
    string ExpectedVersion);

/// <summary>
/// Each import request defaults to Offset 0 and PageSize 50 when callers omit them.
/// </summary>
public sealed record PartnerInboxImportRequest(
    string PartnerId,
    string? BranchId,
    string ContactId,
    int Offset = 0,
    int PageSize = 50);

public sealed record PeerRegistrationRequest(string PeerEmail);

public sealed record KnownAddressImportRequest(string Email, int Offset = 0, int PageSize = 50);

public sealed record TestPeerImportRequest(string PeerEmail, int Offset = 0, int PageSize = 50);
