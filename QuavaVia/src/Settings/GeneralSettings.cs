using System.Text.Json.Serialization;

namespace QuavaVia.Settings
{
    /// <summary>
    /// Window placement and list display choices. The window values stay NaN until the window has
    /// stored them; NaN is written to the settings file as a named literal so it survives a save.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    public class GeneralSettings
    {
        public bool Maximized { get; set; }
        public double WindowWidth { get; set; } = double.NaN;
        public double WindowHeight { get; set; } = double.NaN;
        public double WindowTop { get; set; } = double.NaN;
        public double WindowLeft { get; set; } = double.NaN;
        public bool DisplayUninstalled { get; set; }
    }
}
