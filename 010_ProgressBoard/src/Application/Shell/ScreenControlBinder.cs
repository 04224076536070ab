/*
 * Assigns UI Automation ids to WPF controls, either directly through Set or through Bind. Bind
 * walks a logical tree and matches each button's trimmed content text against a lookup table.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ProgressBoard.Application.Shell;

public static class ScreenControlBinder
{
    public static void Bind(DependencyObject root, IReadOnlyDictionary<string, string> contentToControlId)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(contentToControlId);
        foreach (var button in Descendants<Button>(root))
        {
            // Non-string content is matched by its ToString text; buttons with no matching key
            // keep their existing id.
            var content = button.Content?.ToString()?.Trim() ?? "";
            if (contentToControlId.TryGetValue(content, out var id)) { AutomationProperties.SetAutomationId(button, id); }
        }
    }
    public static void Set(DependencyObject control, string controlId)
    {
        ArgumentNullException.ThrowIfNull(control);
        if (string.IsNullOrWhiteSpace(controlId)) { throw new ArgumentException("ControlId is required.", nameof(controlId)); }
        AutomationProperties.SetAutomationId(control, controlId);
    }
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        // The root itself is included. The walk follows the logical tree only and skips children
        // that are not dependency objects, such as plain string content.
        if (root is T match) { yield return match; }
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject dependency) { continue; }
            foreach (var nested in Descendants<T>(dependency)) { yield return nested; }
        }
    }
}
