/*
 * Immutable record serialized to JSON that carries a single instance identifier.
 */
using System.Text.Json.Serialization;

namespace Optimizely.Cms.Cmp.Publishing.Models;
public record class InitModel(
    [property:JsonPropertyName("optiIDInstanceId")]    
    string OptiIDInstanceId);
