/*
 * Root object that SettingsManager serializes; any section may be null until it is first read.
 */
namespace QuavaVia.Settings
{
    public class AppSettings
    {
        public GeneralSettings GeneralSettings { get; set; }
        public LogSettings LogSettings { get; set; }
        public DeveloperSettings DeveloperSettings { get; set; }
        public SpecialSettings SpecialSettings { get; set; }
    }
}
