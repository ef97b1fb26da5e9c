/*
 * Defines a generic base repository for aggregate roots whose public operations each forward their
 * arguments unchanged to a protected abstract hook, so a subclass supplies all storage behaviour
 * by overriding the Do methods. The context is taken once in the constructor and afterwards only
 * read. The Persist methods are public and abstract, and nothing in this class calls them.
 */
using System.Collections.Generic;
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Repositories
{
    /// <summary>
    /// TAggregateRoot must be a reference type that implements IAggregateRoot.
    /// </summary>
    public abstract class Repository<TAggregateRoot> : IRepository<TAggregateRoot>
        where TAggregateRoot : class, IAggregateRoot
    {
        protected abstract void  DoAdd(TAggregateRoot aggregateRoot) ;
        protected abstract bool DoExists(string @where) ;
        protected abstract bool DoExists() ;
        protected abstract void  DoRemove(TAggregateRoot aggregateRoot) ;
        protected abstract void  DoUpdate(TAggregateRoot aggregateRoot) ;
        protected abstract IEnumerable<TAggregateRoot> DoGet(string @where) ;
        protected abstract IEnumerable<TAggregateRoot> DoGetList(string @where, string sort) ;
        protected abstract IEnumerable<TAggregateRoot> DoGetList(string @where, string sort, int pageNumber, int pageSize) ;
        /// <summary>
        /// Each Persist method returns an int whose meaning is set by the subclass.
        /// </summary>
        public abstract int PersistNewItem(TAggregateRoot aggregateRoot) ;
        public abstract int PersistUpdatedItem(TAggregateRoot aggregateRoot) ;
        public abstract int PersistDeletedItem(TAggregateRoot aggregateRoot) ;
        public abstract int PersistFinishPDFItem(TAggregateRoot aggregateRoot);

        /// <summary>
        /// Readonly, so the context given to the constructor stays fixed for the repository's
        /// lifetime; a null context is stored as is.
        /// </summary>
        private readonly IRepositoryContext context;

        public Repository(IRepositoryContext context)
        {
            this.context = context;
        }

        public IRepositoryContext Context
        {
            get { return context;}
        }

        public void Add(TAggregateRoot aggregateRoot)
        {
            this.DoAdd(aggregateRoot);
        }

        public void Remove(TAggregateRoot aggregateRoot)
        {
            DoRemove(aggregateRoot);
        }

        public void Update(TAggregateRoot aggregateRoot)
        {
            DoUpdate(aggregateRoot);
        }

        /// <summary>
        /// The where text reaches DoExists unchanged, so any parsing or validation falls to the
        /// subclass.
        /// </summary>
        public bool Exists(string where)
        {
            return DoExists(where);
        }

        public bool Exists()
        {
            return DoExists();
        }

        public IEnumerable<TAggregateRoot> Get(string where)
        {
            return DoGet(where);
        }

        public IEnumerable<TAggregateRoot> GetList(string where, string sort)
        {
            return DoGetList(where, sort);
        }

        /// <summary>
        /// Page number and size are passed through without range checks, so the subclass must
        /// handle zero or negative values.
        /// </summary>
        public IEnumerable<TAggregateRoot> GetList(string where, string sort, int pageNumber, int pageSize)
        {
            return this.DoGetList(where, sort, pageNumber, pageSize);
        }
    }
}
