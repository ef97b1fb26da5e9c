/*
 * Wraps PushHistoryEntity in a repository over Repository<PushHistoryEntity>, adding a paged
 * history query with a date range and two lookups keyed by FPHM and FPDM. Every member returns a
 * constant without reading its arguments. Hooks do nothing, existence checks return true, queries
 * return null, and persist calls return 0. The paged query reports totalCount 0 through its out
 * parameter, so callers receive a zero count alongside a null list.
 */
using System;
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
    public class PushHistoryRepository : Repository<PushHistoryEntity>
    {
        #region 优化
        protected override void DoAdd(PushHistoryEntity aggregateRoot)
        {
        }

        protected override void DoRemove(PushHistoryEntity aggregateRoot)
        {
        }

        protected override void DoUpdate(PushHistoryEntity aggregateRoot)
        {
        }

        /// <summary>
        /// Answers true for any where string, null or empty included.
        /// </summary>
        protected override bool DoExists(string @where)
        {
            return true;
        }

        /// <summary>
        /// Returns null, not an empty sequence; both DoGetList overloads match, so callers must
        /// null-check before a foreach.
        /// </summary>
        protected override IEnumerable<PushHistoryEntity> DoGet(string @where)
        {
            return null;
        }
        protected override IEnumerable<PushHistoryEntity> DoGetList(string @where, string sort)
        {
            return null;
        }
        protected override IEnumerable<PushHistoryEntity> DoGetList(string @where, string sort,
             int pageNumber, int pageSize)
        {
            return null;
        }
        /// <summary>
        /// These protected helpers are declared in this class, not overridden, and return fixed
        /// values: 0, true or null.
        /// </summary>
        protected int DoPersistNewItem(PushHistoryEntity entity)
        {
            return 0;
        }

        protected int DoPersistUpdatedItem(PushHistoryEntity entity)
        {
            return 0;
        }

        protected int DoPersistDeletedItem(PushHistoryEntity aggregateRoot)
        {
            return 0;
        }

        protected bool DoPersistExistItem(string @where)
        {
            return true;
        }

        protected IEnumerable<PushHistoryEntity> DoPersistGet(string @where)
        {
            return null;
        }
        protected IEnumerable<PushHistoryEntity> DoPersistDoGetList(string @where, string sort)
        {
            return null;
        }

        protected IEnumerable<PushHistoryEntity> DoPersistDoGetList(string @where, string sort,
            int pageIndex, int pageSize)
        {
            return null;
        }
        #endregion
        #region 实现
        /// <summary>
        /// Assigns totalCount 0, as C# requires for an out parameter, then returns null. The
        /// nullable start and end, the Type flag and the paging values are never read, so a call
        /// with pageSize 10, pageIndex 1 and both dates null gives the same result as any other.
        /// </summary>
        public List<PushHistoryEntity> GetListPushHistory(
            int pageSize, int pageIndex, string NSRSBH,
            DateTime? start, DateTime? end, int Type, out int totalCount)
        {
            totalCount = 0;
            return null;
        }

        /// <summary>
        /// Returns 0 for any entity; the update and delete overrides below behave identically.
        /// </summary>
        public override int PersistNewItem(PushHistoryEntity aggregateRoot)
        {
            return 0;
        }

        public override int PersistUpdatedItem(PushHistoryEntity aggregateRoot)
        {
            return 0;
        }

        public override int PersistDeletedItem(PushHistoryEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// The parameterless existence check answers true without looking at anything.
        /// </summary>
        protected override bool DoExists()
        {
            return true;
        }

        /// <summary>
        /// Returns 0 for any entity, null included.
        /// </summary>
        public override int PersistFinishPDFItem(PushHistoryEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// 获取邮件推送
        /// </summary>
        public List<PushHistoryEntity> GetMailHistoryList(string FPHM, string FPDM)
        {
            // Returns null whatever FPHM and FPDM are, null or empty included.
            return null;
        }

        /// <summary>
        /// Also returns null for any FPHM and FPDM, so enumerating the result directly throws
        /// NullReferenceException.
        /// </summary>
        public IEnumerable<PushHistoryEntity> GetHistoryEntity(string FPHM, string FPDM)
        {
            return null;
        }
        #endregion
    }
}
