/*
 * Immutable carriers for the rule-binding step. A request bundles the context, the runtime screen
 * context, a signed policy document and the templates. A result holds a resolved manifest or a
 * policy failure, along with the audit outcome and receipt. Each record takes all its values
 * through one constructor, exposes them as init-only properties and hands them back through
 * Deconstruct in constructor order.
 */
using System.Collections.Concurrent;
using ProgressBoard.Domain.Markdown;

namespace ProgressBoard.Application.Markdown;

/// <summary>
/// Record value equality compares all four properties, so two receipts with the same operation id
/// but different commit times are unequal.
/// </summary>
public sealed record RuleBindingAuditReceipt
{
    public RuleBindingAuditReceipt(
        string OperationId,
        string Fingerprint,
        string ReceiptHash,
        DateTimeOffset CommittedAtUtc)
    {
        this.OperationId = OperationId;
        this.Fingerprint = Fingerprint;
        this.ReceiptHash = ReceiptHash;
        this.CommittedAtUtc = CommittedAtUtc;
    }

    public string OperationId { get; init; }
    public string Fingerprint { get; init; }
    public string ReceiptHash { get; init; }
    public DateTimeOffset CommittedAtUtc { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so positional deconstruction such as var
    /// (id, fp, hash, at) = receipt lines up with how the receipt was built.
    /// </summary>
    public void Deconstruct(out string OperationId, out string Fingerprint, out string ReceiptHash, out DateTimeOffset CommittedAtUtc)
    {
        OperationId = this.OperationId;
        Fingerprint = this.Fingerprint;
        ReceiptHash = this.ReceiptHash;
        CommittedAtUtc = this.CommittedAtUtc;
    }
}

/// <summary>
/// Receipt is declared non-nullable here, unlike in ResolveRuleBindingsResult, where both the
/// outcome and the receipt may be absent.
/// </summary>
public sealed record RuleBindingAuditWriteResult
{
    public RuleBindingAuditWriteResult(RuleBindingAuditOutcome Outcome, RuleBindingAuditReceipt Receipt)
    {
        this.Outcome = Outcome;
        this.Receipt = Receipt;
    }

    public RuleBindingAuditOutcome Outcome { get; init; }
    public RuleBindingAuditReceipt Receipt { get; init; }

    public void Deconstruct(out RuleBindingAuditOutcome Outcome, out RuleBindingAuditReceipt Receipt)
    {
        Outcome = this.Outcome;
        Receipt = this.Receipt;
    }
}

/// <summary>
/// Record equality compares Templates by the list's own Equals, so two requests holding equal but
/// separate List instances are unequal.
/// </summary>
public sealed record ResolveRuleBindingsRequest
{
    public ResolveRuleBindingsRequest(
        RuleBindingRequestContext Context,
        RuntimeScreenContext RuntimeContext,
        SignedPolicyDocument Document,
        IReadOnlyList<RuleBindingTemplate> Templates)
    {
        this.Context = Context;
        this.RuntimeContext = RuntimeContext;
        this.Document = Document;
        this.Templates = Templates;
    }

    public RuleBindingRequestContext Context { get; init; }
    public RuntimeScreenContext RuntimeContext { get; init; }
    public SignedPolicyDocument Document { get; init; }
    public IReadOnlyList<RuleBindingTemplate> Templates { get; init; }

    public void Deconstruct(out RuleBindingRequestContext Context, out RuntimeScreenContext RuntimeContext, out SignedPolicyDocument Document, out IReadOnlyList<RuleBindingTemplate> Templates)
    {
        Context = this.Context;
        RuntimeContext = this.RuntimeContext;
        Document = this.Document;
        Templates = this.Templates;
    }
}

/// <summary>
/// Every member is nullable, so a result can describe a failure with no manifest, or a manifest
/// whose audit did not reach Committed or Replayed; IsSuccess tells these cases apart.
/// </summary>
public sealed record ResolveRuleBindingsResult
{
    public ResolveRuleBindingsResult(
        ResolvedBindingManifest? BindingManifest,
        SignedPolicyFailure? Failure,
        RuleBindingAuditOutcome? AuditOutcome,
        RuleBindingAuditReceipt? AuditReceipt)
    {
        this.BindingManifest = BindingManifest;
        this.Failure = Failure;
        this.AuditOutcome = AuditOutcome;
        this.AuditReceipt = AuditReceipt;
    }

    public ResolvedBindingManifest? BindingManifest { get; init; }
    public SignedPolicyFailure? Failure { get; init; }
    public RuleBindingAuditOutcome? AuditOutcome { get; init; }
    public RuleBindingAuditReceipt? AuditReceipt { get; init; }
    /// <summary>
    /// Succeeds only when all four hold: a manifest, no failure, an audit outcome of Committed or
    /// Replayed, and a receipt. The `or` is a pattern combinator inside the `is` test, so it
    /// binds tighter than the surrounding `&amp;&amp;`. A null AuditOutcome matches neither enum
    /// value and so fails.
    /// </summary>
    public bool IsSuccess => BindingManifest is not null && Failure is null && AuditOutcome is RuleBindingAuditOutcome.Committed or RuleBindingAuditOutcome.Replayed && AuditReceipt is not null;

    /// <summary>
    /// Yields the raw nullable members without consulting IsSuccess, so callers that deconstruct
    /// must do their own null and outcome checks.
    /// </summary>
    public void Deconstruct(out ResolvedBindingManifest? BindingManifest, out SignedPolicyFailure? Failure, out RuleBindingAuditOutcome? AuditOutcome, out RuleBindingAuditReceipt? AuditReceipt)
    {
        BindingManifest = this.BindingManifest;
        Failure = this.Failure;
        AuditOutcome = this.AuditOutcome;
        AuditReceipt = this.AuditReceipt;
    }
}
