/*
 * Describes one code location (namespace, class, file and a line range) plus reference and
 * snapshot string lists, with JSON key names fixed by attributes.
 */
using System.Text.Json.Serialization;

namespace ProjectFlow.Agent.Models.Context;

public sealed class ContextEntry
{
    [JsonPropertyName("namespace")]
    public string Namespace { get; set; } = string.Empty;

    [JsonPropertyName("class")]
    public string Class { get; set; } = string.Empty;

    [JsonPropertyName("file")]
    public string File { get; set; } = string.Empty;

    /// <summary>
    /// If the JSON omits these keys, both line numbers stay at 0.
    /// </summary>
    [JsonPropertyName("lineStart")]
    public int LineStart { get; set; }

    [JsonPropertyName("lineEnd")]
    public int LineEnd { get; set; }

    /// <summary>
    /// Both lists start empty, so a missing JSON key gives an empty list rather than null.
    /// </summary>
    [JsonPropertyName("references")]
    public List<string> References { get; set; } = new();

    [JsonPropertyName("snapshot")]
    public List<string> Snapshot { get; set; } = new();
}
