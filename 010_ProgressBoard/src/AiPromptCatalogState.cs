/*
 * Holds the AI prompt records in a mutable list that starts empty.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ProgressBoard;

public sealed class AiPromptCatalogState
{
    public List<AiPromptRecord> Prompts { get; set; } = new();
}
