using System.Data.SQLite;
using System.Transactions;
using BRILELIN.Infrastructure;
using BRILELIN.DBUtility;

namespace BRILELIN.Domain.Repositories
{
    public class SqlRepositoryContext : RepositoryContext
    {
        /// <summary>
        /// These register methods are plain public methods, not overrides, so calls through a
        /// RepositoryContext reference do not reach them.
        /// </summary>
        public void RegisterNew(IAggregateRoot obj, IRepository<IAggregateRoot> repository)
        {
        }

        public void RegisterModified(IAggregateRoot obj, IRepository<IAggregateRoot> repository)
        {
        }

        public void RegisterDeleted(IAggregateRoot obj, IRepository<IAggregateRoot> repository)
        {

        }

        public override void Commit()
        {
        }

        public override void Rollback()
        {
        }

        /// <summary>
        /// This override does not call base.Dispose, so disposing this context runs no cleanup from
        /// RepositoryContext.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
        }
    }
}
