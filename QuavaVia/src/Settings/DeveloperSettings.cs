/*
 * Keeps whether developer options are enabled between runs.
 */
namespace QuavaVia.Settings
{
    public class DeveloperSettings
    {
        public bool Enabled { get; set; }
    }
}
