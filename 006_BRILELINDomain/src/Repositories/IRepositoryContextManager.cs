/*
 * Holds a settable repository context and hands out repositories by aggregate type, with commit,
 * rollback and dispose.
 */
using BRILELIN.Infrastructure;


namespace BRILELIN.Domain.Repositories
{
    public interface IRepositoryContextManager
    {
        IRepositoryContext Context { get; set; }
        IRepository<T> GetRepository<T>() where T : class, IAggregateRoot;

        void Commit();
        void Dispose();
        void Rollback();
    }
}
