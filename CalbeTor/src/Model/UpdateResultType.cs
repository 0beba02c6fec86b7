namespace CalbeTor.Model
{
    public enum UpdateResultType
    {
        /// <summary>
        /// The updater's exit code when an install or update succeeded.
        /// </summary>
        Success = 0
    }
}
