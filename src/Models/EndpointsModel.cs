/*
 * Immutable record carrying a content item's public, preview and edit URLs, each serialized to
 * JSON under a camel-case name.
 */
using System.Text.Json.Serialization;

namespace Optimizely.Cms.Cmp.Publishing.Models;
public record class EndpointsModel(
    [property:JsonPropertyName("url")]
    string Url,
    [property: JsonPropertyName("preview")]
    string Preview,
    [property: JsonPropertyName("editUrl")]
    string EditUrl,
    [property: JsonPropertyName("embeddedEditUrl")]
    string EmbeddedEditUrl);
