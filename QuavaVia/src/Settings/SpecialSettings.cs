/*
 * Keeps whether metered connections may be used.
 */
namespace QuavaVia.Settings
{
    public class SpecialSettings
    {
        public bool MeteredConnectionAllowed { get; set; }
    }
}
