/*
 * Wraps ConfigEntity in a repository by overriding the Repository<ConfigEntity> hooks, but no
 * member touches storage or reads its arguments. Add, remove and update do nothing. Existence
 * checks answer true, queries return null, and persist calls return 0. Because every result is
 * fixed, a caller cannot tell from a return value whether anything was stored, and must null-check
 * each query result before enumerating it.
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
    public class ConfigRepository : Repository<ConfigEntity>
    {
        #region 优化
        protected override void DoAdd(ConfigEntity aggregateRoot)
        {
        }

        protected override void DoRemove(ConfigEntity aggregateRoot)
        {
        }

        protected override void DoUpdate(ConfigEntity aggregateRoot)
        {
        }

        /// <summary>
        /// Answers true for any where string, including null or empty, because the argument is
        /// never read.
        /// </summary>
        protected override bool DoExists(string @where)
        {
            return true;
        }

        /// <summary>
        /// Returns null rather than an empty sequence, so a foreach over the result throws
        /// NullReferenceException; both DoGetList overloads below behave the same way.
        /// </summary>
        protected override IEnumerable<ConfigEntity> DoGet(string @where)
        {
            return null;
        }
        protected override IEnumerable<ConfigEntity> DoGetList(string @where, string sort)
        {
            return null;
        }
        protected override IEnumerable<ConfigEntity> DoGetList(string @where, string sort, int pageNumber, int pageSize)
        {
            return null;
        }
        /// <summary>
        /// These DoPersist members are not overrides but protected helpers of this class, and each
        /// returns a constant (0, true or null) whatever it is given.
        /// </summary>
        protected int DoPersistNewItem(ConfigEntity aggregateRoot)
        {
            return 0;
        }

        protected int DoPersistUpdatedItem(ConfigEntity entity)
        {
            return 0;
        }

        protected int DoPersistDeletedItem(ConfigEntity aggregateRoot)
        {
            return 0;
        }

        protected bool DoPersistExistItem(string @where)
        {
            return true;
        }

        protected IEnumerable<ConfigEntity> DoPersistGet(string @where)
        {
            return null;
        }
        protected IEnumerable<ConfigEntity> DoPersistDoGetList(string @where, string sort)
        {
            return null;
        }

        protected IEnumerable<ConfigEntity> DoPersistDoGetList(string @where, string sort,
          int pageIndex, int pageSize)
        {
            return null;
        }
        #endregion

        #region 实现

        /// <summary>
        /// Returns 0 for any entity, null included, as do the update, delete and
        /// PersistFinishPDFItem overrides after it.
        /// </summary>
        public override int PersistNewItem(ConfigEntity aggregateRoot)
        {
            return 0;
        }

        public override int PersistUpdatedItem(ConfigEntity aggregateRoot)
        {
            return 0;
        }

        public override int PersistDeletedItem(ConfigEntity aggregateRoot)
        {
            return 0;
        }

        public override int PersistFinishPDFItem(ConfigEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// The parameterless DoExists overload also answers true without checking anything.
        /// </summary>
        protected override bool DoExists()
        {
            return true;
        }
        #endregion
    }
}
