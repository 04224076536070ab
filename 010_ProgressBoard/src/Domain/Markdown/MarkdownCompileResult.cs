/*
 * Represents a compile outcome as exactly one of two shapes: a success with a manifest and an
 * initialized warnings array, or a failure with only a defined failure code. Code in the same
 * assembly builds instances through Succeed or Fail, and the private constructor checks the
 * invariant again.
 */
using System.Collections.Immutable;

namespace ProgressBoard.Domain.Markdown;

public sealed class MarkdownCompileResult
{
    private MarkdownCompileResult(
        bool success,
        CompiledSubsetManifest? manifest,
        ImmutableArray<MarkdownCompileWarning> warnings,
        CompileFailureCode? failureCode)
    {
        // Because && binds tighter than ||, this reads as (success shape) || (failure shape);
        // IsDefault is tested before IsEmpty because reading a default ImmutableArray throws.
        bool valid =
            success &&
            manifest is not null &&
            !warnings.IsDefault &&
            failureCode is null ||
            !success &&
            manifest is null &&
            !warnings.IsDefault &&
            warnings.IsEmpty &&
            failureCode is not null &&
            Enum.IsDefined(failureCode.Value);

        if (!valid)
        {
            throw new ArgumentException("Markdown compile result invariant is invalid.");
        }

        Success = success;
        Manifest = manifest;
        Warnings = warnings;
        FailureCode = failureCode;
    }

    public bool Success { get; }
    /// <summary>
    /// Alias that always returns the same value as Success.
    /// </summary>
    public bool IsSuccess => Success;
    public CompiledSubsetManifest? Manifest { get; }
    public ImmutableArray<MarkdownCompileWarning> Warnings { get; }
    public CompileFailureCode? FailureCode { get; }

    internal static MarkdownCompileResult Succeed(
        CompiledSubsetManifest manifest,
        ImmutableArray<MarkdownCompileWarning> warnings)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // A default ImmutableArray is rejected here, while an empty one is accepted as "no
        // warnings".
        if (warnings.IsDefault)
        {
            throw new ArgumentException("Compile warnings must be initialized.", nameof(warnings));
        }

        return new MarkdownCompileResult(
            true,
            manifest,
            warnings,
            null);
    }

    internal static MarkdownCompileResult Fail(CompileFailureCode failureCode)
    {
        // Enum.IsDefined rejects integers cast to CompileFailureCode that match no declared
        // member. The check here reports them as ArgumentOutOfRangeException rather than the
        // constructor's generic error.
        if (!Enum.IsDefined(failureCode))
        {
            throw new ArgumentOutOfRangeException(nameof(failureCode), failureCode, "Failure code must be defined.");
        }

        return new MarkdownCompileResult(
            false,
            null,
            ImmutableArray<MarkdownCompileWarning>.Empty,
            failureCode);
    }
}
