/*
 * Records pending inserts, updates and deletes in three dictionaries that map each aggregate to
 * the repository that registered it, and leaves writing them out to subclasses through the
 * abstract Commit and Rollback. Callers register aggregates with RegisterNew, RegisterModified and
 * RegisterDeleted, and a subclass can call ClearRegistrations to empty all three lists.
 */
using System.Collections.Generic;
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Repositories
{
    /// <summary>
    /// 仓库上下文基类
    /// </summary>
    public abstract class RepositoryContext : DisposableObject, IRepositoryContext
    {
        #region Fields

        private Dictionary<IAggregateRoot, object> _AddedEntities;        // 创建的
        private Dictionary<IAggregateRoot, object> _ChangededEntities;    // 修改的
        private Dictionary<IAggregateRoot, object> _RemovedEntities;      // 删除的

        #endregion

        /// <summary>
        /// Each list is created on first read, so a fresh context allocates no dictionary until one
        /// is touched, and the getters never return null.
        /// </summary>
        public Dictionary<IAggregateRoot, object> AddedEntities
        {
            get
            {
                return _AddedEntities ?? (_AddedEntities = new Dictionary<IAggregateRoot, object>());
            }
        }

        public Dictionary<IAggregateRoot, object> ChangededEntities
        {
            get
            {
                return _ChangededEntities ?? (_ChangededEntities = new Dictionary<IAggregateRoot, object>());
            }
        }

        public Dictionary<IAggregateRoot, object> RemovedEntities
        {
            get
            {
                return _RemovedEntities ?? (_RemovedEntities = new Dictionary<IAggregateRoot, object>());
            }
        }

        #region Methods
        /// <summary>
        /// 清空所有注册的实体
        /// </summary>
        protected void ClearRegistrations()
        {
            // Clearing goes through the properties, which creates any dictionary not yet used, so
            // calling this on a fresh context still works.
            AddedEntities.Clear();
            ChangededEntities.Clear();
            RemovedEntities.Clear();
        }

        /// <summary>
        /// 实体注册到新增列表中
        /// </summary>
        public virtual void RegisterNew<TAggregateRoot>(TAggregateRoot obj, IRepository<TAggregateRoot> repository) where TAggregateRoot : class, IAggregateRoot
        {
            // This uses indexer assignment rather than Add, so registering the same aggregate
            // twice replaces its repository instead of throwing; a null aggregate throws, because
            // Dictionary rejects null keys. Nothing removes the object from the other two lists,
            // so it can sit in several lists at once.
            AddedEntities[obj] = repository;
        }

        /// <summary>
        /// 实体注册到修改列表中
        /// </summary>
        public virtual void RegisterModified<TAggregateRoot>(TAggregateRoot obj, IRepository<TAggregateRoot> repository) where TAggregateRoot : class, IAggregateRoot
        {
            ChangededEntities[obj] = repository;
        }

        /// <summary>
        /// 实体注册到删除列表中
        /// </summary>
        public virtual void RegisterDeleted<TAggregateRoot>(TAggregateRoot obj, IRepository<TAggregateRoot> repository) where TAggregateRoot : class, IAggregateRoot
        {
            RemovedEntities[obj] = repository;
        }

        /// <summary>
        /// 提交由上下文管理的所有更改。
        /// </summary>
        public abstract void Commit();

        /// <summary>
        /// 回滚当前上下文的所有更改。
        /// </summary>
        public abstract void Rollback();
        #endregion
    }
}
