/*
 * Immutable record serialized to JSON with camel-case names; the master-language flag is optional
 * and stays null unless given.
 */
using System.Text.Json.Serialization;

namespace Optimizely.Cms.Cmp.Publishing.Models;
public record class ContentLanguageModel(
    [property:JsonPropertyName("id")]
    string Id,
    [property:JsonPropertyName("name")]
    string Name, 
    [property:JsonPropertyName("isMasterLanguageBranch")]
    bool? IsMasterLanguageBranch = null);
