/*
 * Holds what signed policy compilation produces: a compiled manifest of rule ids and hashes,
 * resolved bindings with their hash, and budget limits alongside measured usage. The result class
 * can only be built through its three factory methods. Its constructor checks that the success
 * flag, manifest, failures and compile code agree before any field is set.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed record ResolvedBindingManifest(
    IReadOnlyList<ResolvedRuleBinding> Bindings,
    string BindingManifestHash);

public sealed record SignedPolicyCompiledManifest(
    IReadOnlyList<string> RuleIds,
    string CanonicalRuleHash,
    string BindingManifestHash,
    string BudgetHash,
    ulong BudgetSchemaVersion,
    string TokenEstimatorVersion);

public sealed class SignedPolicyCompilationResult
{
    private SignedPolicyCompilationResult(
        bool success,
        SignedPolicyCompiledManifest? manifest,
        System.Collections.Immutable.ImmutableArray<SignedPolicyFailure> failures,
        CompileFailureCode? compileFailureCode)
    {
        // Exactly three shapes pass. Success needs a manifest, no failures and no code. A policy
        // failure needs one or more failures, each with a defined code. A compile failure needs an
        // empty failure list and a defined code. A default ImmutableArray fails all three shapes,
        // so Failures is never default once constructed.
        var valid = success
            && manifest is not null
            && !failures.IsDefault
            && failures.IsEmpty
            && compileFailureCode is null;
        var policyFailure = !success
            && manifest is null
            && !failures.IsDefault
            && !failures.IsEmpty
            && failures.All(failure => Enum.IsDefined(failure.Code))
            && compileFailureCode is null;
        var compileFailure = !success
            && manifest is null
            && !failures.IsDefault
            && failures.IsEmpty
            && compileFailureCode is { } code
            && Enum.IsDefined(code);
        if (!valid && !policyFailure && !compileFailure)
        {
            throw new ArgumentException("Signed policy compilation result invariant is invalid.");
        }

        Success = success;
        Manifest = manifest;
        Failures = failures;
        CompileFailureCode = compileFailureCode;
    }

    public bool Success { get; }
    public bool IsSuccess => Success;
    public SignedPolicyCompiledManifest? Manifest { get; }
    public System.Collections.Immutable.ImmutableArray<SignedPolicyFailure> Failures { get; }
    public CompileFailureCode? CompileFailureCode { get; }

    internal static SignedPolicyCompilationResult Succeed(SignedPolicyCompiledManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return new SignedPolicyCompilationResult(
            true,
            manifest,
            System.Collections.Immutable.ImmutableArray<SignedPolicyFailure>.Empty,
            null);
    }

    internal static SignedPolicyCompilationResult FailPolicy(IEnumerable<SignedPolicyFailure> failures)
    {
        ArgumentNullException.ThrowIfNull(failures);
        // The sequence is copied once into an immutable array. An empty result is rejected here
        // because the constructor's policy-failure shape requires at least one failure; failures
        // with undefined codes are rejected by the constructor instead.
        var immutable = System.Collections.Immutable.ImmutableArray.ToImmutableArray(failures);
        if (immutable.IsEmpty) throw new ArgumentException("At least one signed policy failure is required.", nameof(failures));
        return new SignedPolicyCompilationResult(
            false,
            null,
            immutable,
            null);
    }

    internal static SignedPolicyCompilationResult FailCompile(CompileFailureCode failureCode)
    {
        // This rejects values cast from integers that match no enum member.
        if (!Enum.IsDefined(failureCode))
        {
            throw new ArgumentOutOfRangeException(nameof(failureCode), failureCode, "Failure code must be defined.");
        }

        return new SignedPolicyCompilationResult(
            false,
            null,
            System.Collections.Immutable.ImmutableArray<SignedPolicyFailure>.Empty,
            failureCode);
    }
}

/// <summary>
/// These defaults apply when no values are given; for example, 57344 policy bytes is 56 KiB and
/// 4194304 context source bytes is 4 MiB.
/// </summary>
public sealed record AggregateCompileBudget(
    ulong BudgetSchemaVersion = 1UL,
    ulong PolicyBytes = 57344UL,
    ulong Rules = 170UL,
    ulong SourceDocuments = 256UL,
    ulong ContextSourceBytes = 4194304UL,
    ulong RequestTokens = 32000UL,
    string TokenEstimatorVersion = "NWS-TOKEN-ESTIMATOR-1.0");

/// <summary>
/// Token usage is kept as two counts, estimated input and reserved output, while the budget has a
/// single RequestTokens limit.
/// </summary>
public sealed record AggregateCompileUsage(
    ulong PolicyBytes,
    ulong Rules,
    ulong SourceDocuments,
    ulong ContextSourceBytes,
    ulong EstimatedInputTokens,
    ulong ReservedOutputTokens,
    ulong BudgetSchemaVersion,
    string TokenEstimatorVersion,
    string BudgetHash);
