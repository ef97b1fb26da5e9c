/*
 * Wraps PathConfigEntity in a repository over Repository<PathConfigEntity>, filling each base hook
 * with a fixed result instead of storage access. Add, remove and update bodies are empty. Both
 * DoExists overloads return true, every query returns null, and every persist method returns 0,
 * whatever arguments are passed. Callers therefore get no sign of success or failure and must
 * guard against null query results.
 */
using System.Collections.Generic;
using BRILELIN.Domain;
using BRILELIN.Domain.Entities;
using BRILELIN.Domain.IRepositories;
using BRILELIN.DBUtility.SQLite;
using System.Data.SQLite;

namespace BRILELIN.Domain.Repositories
{
    /// <summary>
    /// Repository
    /// </summary>
    public class PathConfigRepository : Repository<PathConfigEntity>
    {
        #region 优化
        protected override void DoAdd(PathConfigEntity aggregateRoot)
        {
        }

        protected override void DoRemove(PathConfigEntity aggregateRoot)
        {
        }

        protected override void DoUpdate(PathConfigEntity aggregateRoot)
        {
        }

        /// <summary>
        /// True for any where clause, including null or empty, because the parameter is never used.
        /// </summary>
        protected override bool DoExists(string @where)
        {
            return true;
        }

        /// <summary>
        /// Returns null instead of an empty sequence; the two DoGetList overloads that follow do
        /// the same, so enumerating any of them directly throws.
        /// </summary>
        protected override IEnumerable<PathConfigEntity> DoGet(string @where)
        {
            return null;
        }
        protected override IEnumerable<PathConfigEntity> DoGetList(string @where, string sort)
        {
            return null ;
        }
        protected override IEnumerable<PathConfigEntity> DoGetList(string @where, string sort, int pageNumber, int pageSize)
        {
            return null;
        }
        /// <summary>
        /// Protected helpers declared here rather than overriding the base, each giving 0, true or
        /// null regardless of input.
        /// </summary>
        protected int DoPersistNewItem(PathConfigEntity aggregateRoot)
        {
            return 0;
        }

        protected int DoPersistUpdatedItem(PathConfigEntity entity)
        {
            return 0;
        }

        protected int DoPersistDeletedItem(PathConfigEntity aggregateRoot)
        {
            return 0;
        }

        protected bool DoPersistExistItem(string @where)
        {
            return true;
        }

        /// <summary>
        /// Returns null for any where string, like the other query helpers in this class.
        /// </summary>
        protected IEnumerable<PathConfigEntity> DoPersistGet(string @where)
        {
            return null;
        }

        protected IEnumerable<PathConfigEntity> DoPersistDoGetList(string @where, string sort)
        {
            return null;
        }

        protected IEnumerable<PathConfigEntity> DoPersistDoGetList(string @where, string sort,
           int pageIndex, int pageSize)
        {
            return null;
        }
        #endregion
        #region 实现

        /// <summary>
        /// Returns 0 for any entity, null included, as do the update, delete and finish overrides
        /// after it.
        /// </summary>
        public override int PersistNewItem(PathConfigEntity aggregateRoot)
        {
            return 0;
        }

        public override int PersistUpdatedItem(PathConfigEntity aggregateRoot)
        {
            return 0;
        }

        public override int PersistDeletedItem(PathConfigEntity aggregateRoot)
        {
            return 0;
        }
        /// <summary>
        /// Returns 0 regardless of the entity passed.
        /// </summary>
        public override int PersistFinishPDFItem(PathConfigEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// Answers true without examining any state.
        /// </summary>
        protected override bool DoExists()
        {
            return true;
        }

        #endregion


    }
}
