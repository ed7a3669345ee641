namespace PeachEntityFramework.Core
{
    public interface IInsertHelper<T>
    {
        /// <summary>
        /// Inserts the entities and returns them with the values the database made.
        /// </summary>
        IEnumerable<T> AddRange(BaseTable<T> table, IEnumerable<T> entities);
    }
}
