/*
 * Extends the unit of work with disposal and three generic calls. Each call records an aggregate
 * root as new, modified or deleted, together with the repository that handles it.
 */
using System;
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Repositories
{
    public interface IRepositoryContext : IUnitOfWork, IDisposable
    {
        void RegisterNew<TAggregateRoot>(TAggregateRoot obj, IRepository<TAggregateRoot> repository) where TAggregateRoot : class, IAggregateRoot;
        void RegisterModified<TAggregateRoot>(TAggregateRoot obj, IRepository<TAggregateRoot> repository) where TAggregateRoot : class, IAggregateRoot;
        void RegisterDeleted<TAggregateRoot>(TAggregateRoot obj, IRepository<TAggregateRoot> repository) where TAggregateRoot : class, IAggregateRoot;
    }
}
