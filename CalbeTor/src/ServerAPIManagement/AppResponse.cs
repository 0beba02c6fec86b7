/*
 * JSON model of an application record with a numeric id, a required name and a required identifier
 * string that the base class also tries to read as a GUID.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CalbeTor.ServerAPIManagement;

public class AppResponse : ServerObjectBase
{
    [JsonPropertyName("id")] public int Id { get; set; }

    [JsonPropertyName("identifier")]
    [Required]
    public string Identifier
    {
        get
        {
            return AppIdentifier;
        }
        set => SetAppId(value);
    }

    [JsonPropertyName("name")]
    [Required]
    public string Name { get; set; } = String.Empty;
}
