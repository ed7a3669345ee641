namespace PeachEntityFramework.Core
{
    /// <summary>
    /// A caller's context: its server, and in its interface the Table&lt;X&gt; properties that
    /// AddPeachRepositories serves as repositories.
    /// </summary>
    public interface IDBContextProvider
    {
        QueryProvider Server { get; }
    }
}
