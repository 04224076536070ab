/*
 * Keeps a fixed set of screen identifiers and answers whether a given identifier is in that set.
 * The record pairs an identifier with a screen name.
 */
using System;
using System.Collections.Generic;

namespace JalvoVo;

public sealed record ApprovedImproveScreen(
    string ScreenId,
    string ScreenName);

public static class ApprovedImproveScreens
{
    private static readonly HashSet<string> BrilevioPmScreenIds =
        new(StringComparer.Ordinal)
        {
            "PM-PROJECT-LIST",
            "PM-PROJECT-CREATE",
            "PM-PROJECT-MAIN",
            "PM-PROJECT-BASIC",
            "PM-L-CREATE",
            "PM-L-MAIN",
            "PM-M-CREATE",
            "PM-M-MAIN",
            "PM-S-CREATE",
            "PM-S-MAIN",
            "PM-SCHEDULE-EDIT",
            "PM-EMPLOYEE-CALENDAR",
            "PM-MONTH-CALENDAR"
        };

    /// <summary>
    /// A null identifier returns false and is never looked up. Matching is ordinal, so case must
    /// match exactly: "pm-l-main" is not found.
    /// </summary>
    public static bool IsBrilevioPmReviewScreen(string screenId) =>
        screenId is not null && BrilevioPmScreenIds.Contains(screenId);
}
