/*
 * Declares a contract exposing four read-only settings groups plus a parameterless Save operation.
 */
namespace QuavaVia.Settings
{
    public interface ISettingsManager
    {
        GeneralSettings GeneralSettings { get; }
        LogSettings LogSettings { get; }
        DeveloperSettings DeveloperSettings { get; }
        SpecialSettings SpecialSettings { get; }

        void Save();
    }
}
