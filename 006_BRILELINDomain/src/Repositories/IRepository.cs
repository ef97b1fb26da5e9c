/*
 * Declares the generic contract for storing and querying aggregate roots. Add, Update and Remove
 * take an aggregate root, and the Persist methods return an int. Filtering and sorting are passed
 * as plain strings. A SortOrder enum sits alongside the interface.
 */
using System.Collections.Generic;
using BRILELIN.Domain.Specifications;
using BRILELIN.Infrastructure;


namespace BRILELIN.Domain.Repositories
{
    public interface IRepository<TAggregateRoot>
        where TAggregateRoot : class, IAggregateRoot
    {
        IRepositoryContext Context { get; }
        void Add(TAggregateRoot aggregateRoot);

        bool Exists(string where);
        bool Exists();



        IEnumerable<TAggregateRoot> Get(string where);
        /// <summary>
        /// Both overloads take the filter and sort as strings, and the paged one adds a page number
        /// and page size.
        /// </summary>
        IEnumerable<TAggregateRoot> GetList(string where, string sort);
        IEnumerable<TAggregateRoot> GetList(string where, string sort, int pageNumber, int pageSize);



        int PersistNewItem(TAggregateRoot aggregateRoot);
        int PersistUpdatedItem(TAggregateRoot aggregateRoot);
        int PersistDeletedItem(TAggregateRoot aggregateRoot);
        int PersistFinishPDFItem(TAggregateRoot aggregateRoot);
        void Remove(TAggregateRoot aggregateRoot);
        void Update(TAggregateRoot aggregateRoot);

    }
    public enum SortOrder
    {
        /// <summary>
        /// Unspecified is -1, which keeps it apart from the 0 and 1 used for the two directions.
        /// </summary>
        Unspecified = -1,
        Ascending = 0,
        Descending = 1
    }
}
