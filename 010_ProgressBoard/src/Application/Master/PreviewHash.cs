/*
 * Wraps a preview hash string, valid only as 64 uppercase hexadecimal characters.
 */
namespace ProgressBoard.Application.Master;

public readonly record struct PreviewHash(string Value)
{
    public bool IsValid =>
        !string.IsNullOrEmpty(Value)
        && Value.Length == 64
        && Value.All(c => char.IsAsciiDigit(c) || c is >= 'A' and <= 'F');
}
