namespace Quest.Tuning.Common.Business.DebugLog
{
    /// <summary>
    /// The categories under which debug messages are logged.
    /// </summary>
    public enum LogCategory
    {
        Connection
    }
}
