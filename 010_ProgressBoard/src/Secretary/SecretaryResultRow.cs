/*
 * Immutable record for one result entry, compared by value, holding text fields, a kind and a done
 * flag.
 */
namespace ProgressBoard.Secretary;

public sealed record SecretaryResultRow(
    string Date,
    string Time,
    string Title,
    string Kind,
    bool Done,
    string At);
