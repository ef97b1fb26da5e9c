/*
 * Implements a unit of work in which aggregates registered as new, modified or deleted are written
 * on Commit through each one's repository, whose PersistNewItem, PersistUpdatedItem or
 * PersistDeletedItem method is called by reflection. Commit and Rollback end by clearing the
 * registrations.
 */
using System.Data.SQLite;
using System.Transactions;
using BRILELIN.Infrastructure;
using BRILELIN.DBUtility;

namespace BRILELIN.Domain.Repositories
{
    public class SqlRepositoryContext : RepositoryContext
    {
        public void RegisterNew(IAggregateRoot obj, IRepository<IAggregateRoot> repository)
        {
            base.RegisterNew(obj, repository);
        }

        public void RegisterModified(IAggregateRoot obj, IRepository<IAggregateRoot> repository)
        {
            base.RegisterModified(obj, repository);
        }

        public void RegisterDeleted(IAggregateRoot obj, IRepository<IAggregateRoot> repository)
        {
            base.RegisterDeleted(obj, repository);
        }

        /// <summary>
        /// 依次持久化登记的新增、修改、删除项（各自调用其仓储的 Persist*Item），完成后清空登记。
        /// </summary>
        public override void Commit()
        {
            try
            {
                // Inserts run before updates, then deletes. An exception stops the remaining items
                // and stages, yet the finally block still clears every registration.
                Persist(AddedEntities, "PersistNewItem");
                Persist(ChangededEntities, "PersistUpdatedItem");
                Persist(RemovedEntities, "PersistDeletedItem");
            }
            finally
            {
                ClearRegistrations();
            }
        }

        public override void Rollback()
        {
            ClearRegistrations();
        }

        private static void Persist(System.Collections.Generic.Dictionary<IAggregateRoot, object> items, string method)
        {
            foreach (var item in items)
            {
                try
                {
                    // Finds the public method by name on the repository's runtime type and passes
                    // the aggregate as its only argument.
                    item.Value.GetType().GetMethod(method).Invoke(item.Value, new object[] { item.Key });
                }
                catch (System.Reflection.TargetInvocationException exception)
                {
                    // Rethrows the repository's own exception with its original stack trace
                    // instead of the reflection wrapper.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClearRegistrations();
            }
        }
    }
}
