/*
 * Carries legacy major keys and step keys naming their parent major.
 */
namespace ProgressBoard.Application.Migration;

public sealed record LegacyHierarchyMajorDefinition(
    string LegacyMajorKey);

public sealed record LegacyHierarchyStepDefinition(
    string LegacyMiddleKey,
    string ParentMajorKey);
