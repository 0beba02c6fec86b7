/*
 * Shared shape for lookup records: a JSON id and a required identifier string, empty by default.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CalbeTor.ServerAPIManagement;

public abstract class SimpleDataResponseBase
{
    [JsonPropertyName("id")] public int Id { get; set; }

    [JsonPropertyName("identifier")]
    [Required]
    public string Identifier { get; set; } = String.Empty;
}
