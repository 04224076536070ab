/*
 * Declares the record pairing a screen identifier with an access mode and the capability codes
 * that screen requires.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using LandeRia;
using LandeRia.Storage.Sqlite;

namespace ProgressBoard.Domain.Markdown;

public sealed record AdminCapabilityRegistryEntry(
    string ScreenId,
    AdminAccessMode AccessMode,
    IReadOnlyList<string> RequiredCapabilityCodes);
