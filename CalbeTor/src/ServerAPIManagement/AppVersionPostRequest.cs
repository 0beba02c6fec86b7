/*
 * JSON body for posting an application version, with the same property names as VersionResponse
 * but every version part as a string and a nullable id, so an unset id is sent as null.
 */
using System.Text.Json.Serialization;

namespace CalbeTor.ServerAPIManagement;

public class AppVersionPostRequest
{
    [JsonPropertyName("id")]
    public int? Id { get; set; }

    [JsonPropertyName("major")]
    public string Major { get; set; }

    [JsonPropertyName("minor")]
    public string Minor { get; set; }

    [JsonPropertyName("build")]
    public string Build { get; set; }

    [JsonPropertyName("patch")]
    public string Patch { get; set; }

    [JsonPropertyName("application")]
    public string Application { get; set; }

    /// <summary>
    /// Typed as object, so the serializer writes whatever is assigned by its runtime type.
    /// </summary>
    [JsonPropertyName("platform")]
    public object Platform { get; set; }

    [JsonPropertyName("architecture")]
    public object Architecture { get; set; }

    [JsonPropertyName("cohort")]
    public string Cohort { get; set; }

    [JsonPropertyName("file")]
    public string File { get; set; }

    [JsonPropertyName("run")]
    public string Run { get; set; }

    [JsonPropertyName("arguments")]
    public string Arguments { get; set; }

    [JsonPropertyName("extra_arguments_machine")]
    public string ExtraArgumentsMachine { get; set; }
}
