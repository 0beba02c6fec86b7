namespace CalbeTor.Model
{
    /// <summary>
    /// Values written to the LogEventLevel registry value. They match the numbers of
    /// LogSettings.LogEventLevel in the viewer, since both end up in the same value.
    /// </summary>
    public enum UninstallerRegValueEventLevel
    {
        None = 0,
        WarnAndError = 1,
        All = 2
    }
}
