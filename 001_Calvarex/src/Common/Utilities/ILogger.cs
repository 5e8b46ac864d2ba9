namespace Calvarex.Common.Utilities
{
    /// <summary>
    /// What a platform registers with Logger.SetImplementation to receive the log lines.
    /// </summary>
    public interface ILogger
    {
        void Write(Logger.Level level, string message);

        void SetSpecialProject(string project, bool addUniqueSuffix, bool suppressLoggingToFile);

        void Close(bool rename);
    }
}
