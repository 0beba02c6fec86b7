/*
 * Keeps the event log level and the file logging flag, which defaults to on.
 */
namespace QuavaVia.Settings
{
    public class LogSettings
    {
        public enum LogEventLevel
        {
            None = 0,
            WarnAndError = 1,
            All = 2
        }

        public LogEventLevel EventLevel{ get; set; }
        public bool LongIntoFile { get; set; } = true;

    }
}
