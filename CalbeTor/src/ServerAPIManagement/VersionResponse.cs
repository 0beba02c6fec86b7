/*
 * JSON model of a released application version. Setting any of the four numeric parts rebuilds the
 * Version object. Setting the cohort string re-splits it into the Cohorts array. Setting the
 * application string goes through the base class, so AppId is filled too. Platform, architecture,
 * file and run values stay plain strings.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CalbeTor.ServerAPIManagement;

public class VersionResponse : ServerObjectBase
{
    private Version _version = new Version(0, 0, 0, 0);

    private string[] _cohorts = Array.Empty<string>();

    private string _cohort = String.Empty;

    private int _major;

    private int _minor;

    private int _build;

    private int _patch;

    public Version Version
    {
        get
        {
            return _version;
        }
        private set => _version = value;
    }

    public string[] Cohorts => _cohorts;

    [JsonPropertyName("id")]
    [Editable(false)]
    public int Id { get; set; }

    [JsonPropertyName("major")]
    [Required]
    public int Major
    {
        get
        {
            return _major;
        }
        set
        {
            // An unchanged value skips building a new Version; a change rebuilds from all four
            // fields, e.g. Major 1 then Minor 2 gives 1.2.0.0.
            if (_major == value)
                return;
            _major = value;
            SetVersion();
        }
    }

    [Required]
    [JsonPropertyName("minor")]
    public int Minor
    {
        get
        {
            return _minor;
        }
        set
        {
            if (_minor == value)
                return;
            _minor = value;
            SetVersion();
        }
    }

    [Required]
    [JsonPropertyName("build")]
    public int Build
    {
        get
        {
            return _build;
        }
        set
        {
            if (_build == value)
                return;
            _build = value;
            SetVersion();
        }
    }

    [Required]
    [JsonPropertyName("patch")]
    public int Patch
    {
        get
        {
            return _patch;
        }
        set
        {
            if (_patch == value)
                return;
            _patch = value;
            SetVersion();
        }
    }

    [Required]
    [JsonPropertyName("application")]
    public string ApplicationId
    {
        get
        {
            return AppIdentifier;
        }
        set => SetAppId(value);
    }

    [Required]
    [JsonPropertyName("platform")]
    public string PlatformId { get; set; }

    [Required]
    [JsonPropertyName("architecture")]
    public string ArchitectureId { get; set; }

    [Required]
    [JsonPropertyName("cohort")]
    public string Cohort
    {
        get
        {
            return _cohort;
        }
        set => SetCohorts(value);
    }

    [Required]
    [JsonPropertyName("file")]
    [MaxLength(100)]
    public string FilePath { get; set; }

    [JsonPropertyName("run")]
    public string RunFileName { get; set; }

    [JsonPropertyName("arguments")]
    public string Arguments { get; set; }

    [JsonPropertyName("extra_arguments_machine")]
    public string ExtraArgumentsMachine { get; set; }

    private void SetVersion()
    {
        Version = new Version(_major, _minor, _build, _patch);
    }

    /// <summary>
    /// Cohort keeps the raw string while Cohorts holds its parts split on semicolons, trimmed and
    /// without empties: "beta; alpha;;" gives ["beta", "alpha"], and null or empty gives an empty
    /// array.
    /// </summary>
    private protected void SetCohorts(string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            _cohorts = value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        else
        {
            _cohorts = Array.Empty<string>();
        }

        _cohort = value;
    }
}
