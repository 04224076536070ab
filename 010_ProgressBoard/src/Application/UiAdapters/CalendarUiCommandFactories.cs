/*
 * Groups the delegates that build calendar service commands; Generate, Edit and Regenerate take
 * the UI parameter, while Apply and Discard take none.
 */
using ProgressBoard.Application.Calendar;

namespace ProgressBoard.Application.UiAdapters;

public sealed record CalendarUiCommandFactories(
    Func<object?, GenerateCalendarProposalCommand> Generate,
    Func<object?, EditCalendarProposalCommand> Edit,
    Func<object?, RegenerateCalendarProposalCommand> Regenerate,
    Func<ApplyCalendarProposalCommand> Apply,
    Func<DiscardCalendarProposalCommand> Discard);
