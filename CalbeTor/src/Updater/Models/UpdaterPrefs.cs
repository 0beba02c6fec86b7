using System.Text.Json;
using System.Text.Json.Serialization;

namespace Updater.Models;

/// <summary>
/// <param name="active_version" example="3.0.4.625">The version of Update that should be used for running the update client. Empty means that no conversion of the Updater to the Update application version used.</param>
/// <param name="server_starts" example="0">The number of times the update server has started since the last conversion to the Update application version is Switching to the Update application version is not safe while any server instance is running.</param>
/// <param name="had_apps" example="false">Wether an app has been installed during Updater's lifetime, only updated if the Updater has not been replaced by Update yet. It is not reset if apps are uninstalled. The value is unset if the Updater has been replaced by Update.</param>
/// <param name="remote_logging_cookie">An opaque cookie and an expiration time.</param>
/// <param name="last_checked">Windows FILETIME-compatible string of the last time the updater checked for updates.</param>
/// <param name="last_started">Windows FILETIME-compatible string of the last time the updater was started.</param>
/// <param name="updateclientthrottleuntil">Update Throttling until</param>
/// </summary>
public class UpdaterPrefs
{
    /// <summary>
    /// The property names below are the on-disk keys of the preferences file; renaming a
    /// JsonPropertyName breaks reading files written earlier.
    /// </summary>
    [JsonPropertyName("swapping")]
    public bool Swapping { get; set; }

    [JsonPropertyName("converted_legacy_updaters")]
    public bool ConvertedLegacyUpdaters { get; set; }

    /// <summary>
    /// Empty means no conversion to the Update application version has happened yet.
    /// </summary>
    [JsonPropertyName("active_version")]
    public string ActiveVersion { get; set; }

    /// <summary>
    /// Switching versions must wait until this count allows it, since switching while any server
    /// instance runs is not safe.
    /// </summary>
    [JsonPropertyName("server_starts")]
    public int ServerStarts { get; set; }

    [JsonPropertyName("had_apps")]
    public bool HadApps { get; set; }

    [JsonPropertyName("eula_required")]
    public bool EulaRequired { get; set; }

    [JsonPropertyName("next_logging_attempt_time")]
    public string NextLoggingAttemptTime { get; set; }

    /// <summary>
    /// Kept as a FILETIME-compatible string rather than a DateTime, so the value round-trips
    /// unchanged.
    /// </summary>
    [JsonPropertyName("last_checked")]
    public string LastChecked { get; set; }

    [JsonPropertyName("last_started")]
    public string LastStarted { get; set; }

    [JsonPropertyName("last_os_version")]
    public string LastOsVersion { get; set; }

    /// <summary>
    /// Null when the file has no cookie object; callers must check before reading Value or
    /// Expiration.
    /// </summary>
    [JsonPropertyName("remote_logging_cookie")]
    public RemoteLoggingCookie RemoteLoggingCookie { get; set; }

    [JsonPropertyName("updateclientthrottleuntil")]
    public string UpdateClientThrottleUntil { get; set; }

    [JsonPropertyName("updateclientlastupdatecheckerror")]
    public int UpdateClientLastUpdateCheckError { get; set; }

    [JsonPropertyName("updateclientlastupdatecheckerrorcategory")]
    public int UpdateClientLastUpdateCheckErrorCategory { get; set; }

    [JsonPropertyName("updateclientlastupdatecheckerrorextracode1")]
    public int UpdateClientLastUpdateCheckErrorExtraCode1 { get; set; }

    [JsonPropertyName("updateclientdata")]
    public UpdateClientData UpdateClientData { get; set; }

    /// <summary>
    /// Keys with no matching property land here and are written back on save, so fields this model
    /// does not know survive a read and rewrite.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? AdditionalData { get; set; }
}

/// <summary>
/// Both members are strings; the expiration must be parsed as a FILETIME before it can be compared
/// with a time.
/// </summary>
public class RemoteLoggingCookie
{
    /// <summary>
    /// Opaque, base64-encoded string value
    /// </summary>
    [JsonPropertyName("value")]
    public string Value { get; set; }

    /// <summary>
    /// Windows FILETIME-compatible string
    /// </summary>
    [JsonPropertyName("expiration")]
    public string Expiration { get; set; }
}

/// <summary>
/// Apps is keyed by the string form of an application identifier, one AppData per app.
/// </summary>
public class UpdateClientData
{
    [JsonPropertyName("apps")]
    public IDictionary<string, AppData> Apps { get; set; }

    /// <summary>
    /// Catches update client entries other than apps so they are not dropped on save.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? AdditionalData { get; set; }
}

/// <summary>
/// Update Client data storage for a single app.
/// </summary>
public class AppData
{
    /// <summary>
    /// These short keys are the storage names the update client reads; keep them exactly as
    /// written.
    /// </summary>
    [JsonPropertyName("dlrc")]
    public int Dlrc { get; set; }

    [JsonPropertyName("dla")]
    public int Dla { get; set; }

    [JsonPropertyName("pf")]
    public string Pf { get; set; }

    /// <summary>
    /// An int; a missing key deserializes to zero rather than null, so zero cannot be told apart
    /// from absent.
    /// </summary>
    [JsonPropertyName("installdate")]
    public int InstallDate { get; set; }

    [JsonPropertyName("cohort")]
    public string Cohort { get; set; }

    [JsonPropertyName("cohortname")]
    public string CohortName { get; set; }

    [JsonPropertyName("cohorthint")]
    public string CohortHint { get; set; }

    [JsonPropertyName("iid")]
    public string Iid { get; set; }

    [JsonPropertyName("pv")]
    public string Pv { get; set; }

    [JsonPropertyName("max_pv")]
    public string MaxPv { get; set; }

    [JsonPropertyName("fp")]
    public string Fp { get; set; }

    [JsonPropertyName("pv_path")]
    public string PvPath { get; set; }

    [JsonPropertyName("pv_key")]
    public string PvKey { get; set; }

    [JsonPropertyName("ecp")]
    public string Ecp { get; set; }

    [JsonPropertyName("bc")]
    public string Bc { get; set; }

    [JsonPropertyName("bp")]
    public string Bp { get; set; }

    [JsonPropertyName("ap")]
    public string Ap { get; set; }

    [JsonPropertyName("ap_path")]
    public string ApPath { get; set; }

    [JsonPropertyName("ap_key")]
    public string ApKey { get; set; }

    [JsonPropertyName("lang")]
    public string Lang { get; set; }

    /// <summary>
    /// Preserves per-app keys this class does not declare.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? AdditionalData { get; set; }
}
