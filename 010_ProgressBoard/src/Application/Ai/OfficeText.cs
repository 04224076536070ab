/*
 * Plain records that carry Office text: units keyed by Id, a result whose Ok holds when Problem is
 * empty, and edits by Id.
 */
namespace ProgressBoard.Application.Ai;

public sealed record OfficeTextUnit(string Id, string Text, string Label = "");

public sealed record OfficeExtractResult(
    string Format,
    IReadOnlyList<OfficeTextUnit> Units,
    bool Truncated,
    string Problem)
{
    public bool Ok => Problem.Length == 0;
}

public sealed record OfficeEdit(string Id, string Text);
