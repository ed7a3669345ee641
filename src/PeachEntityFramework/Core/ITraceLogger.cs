namespace PeachEntityFramework.Core
{
    public enum TracedOperations
    {
        General
    }

    public enum TraceTag
    {
        UNDEFINED,
        EXPRESSION,
        RESULT,
        DEBUG,
        ERROR
    }

    /// <summary>
    /// Receives the SQL and results of the insert path; handed in by the caller.
    /// </summary>
    public interface ITraceLogger
    {
        string GetSessionName<T>();
        string GetSession<T>();
        bool IsTraceEnabled<T>(TracedOperations operation);
        void Trace<T>(string session, string transactionName, TraceTag tag, string message);
    }
}
