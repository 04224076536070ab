/*
 * Immutable record for one entry, keyed by a Guid, with a daily flag, text fields and a color.
 */
using System;

namespace ProgressBoard.Secretary;

public sealed record SecretaryRow(
    Guid Id,
    bool IsDaily,
    string Date,
    string Time,
    string Title,
    string Summary,
    SecretaryRowColor Color,
    string Label);
