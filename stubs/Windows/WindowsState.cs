// Shared by the Windows stand-ins: the folder "windows" under the current directory that holds the
// stand-in machine's state, and opening its files under a lock that other processes respect.
namespace Windows;

internal static class WindowsState
{
    public static string Root => Path.Combine(Environment.CurrentDirectory, "windows");

    /// <summary>
    /// Opens a state file, retrying while another process holds a conflicting lock (FileShare.None
    /// takes an exclusive lock, FileShare.Read a shared one). Gives up after about ten seconds.
    /// </summary>
    public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
    {
        if (mode != FileMode.Open)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        }

        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(path, mode, access, share);
            }
            catch (IOException e) when (e is not FileNotFoundException and not DirectoryNotFoundException && attempt < 1000)
            {
                Thread.Sleep(10);
            }
        }
    }
}
