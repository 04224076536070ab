/*
 * Holds the UI integration contract version as one constant string.
 */
namespace ProgressBoard.Application.Common;

public static class UiIntegrationContractVersion
{
    public const string Current = "PM-UI-CONTRACT-2026-08-22.1";
}
