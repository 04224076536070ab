/*
 * Carries the target id and preview text from the setup screen; an empty id means no target.
 */
namespace ProgressBoard.Views.Project;

public sealed class PrintSetupViewModel
{
    public Guid TargetEntityId { get; init; }

    public bool HasStableTarget => TargetEntityId != Guid.Empty;

    public string PreviewText { get; init; } = "工程表の印刷内容";
}
