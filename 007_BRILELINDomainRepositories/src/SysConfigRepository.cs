/*
 * Wraps SysConfigEntity in a repository over Repository<SysConfigEntity>, returning constant
 * results from every member without reaching storage. Unlike the sibling repositories, its
 * deleted, updated and exists DoPersist helpers are public. DoPersistExistItem here also takes no
 * argument. Queries return null, existence checks return true, and persist calls return 0.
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
    public class SysConfigRepository : Repository<SysConfigEntity>
    {
        #region 优化
        protected override void DoAdd(SysConfigEntity aggregateRoot)
        {
        }

        protected override void DoRemove(SysConfigEntity aggregateRoot)
        {
        }

        protected override void DoUpdate(SysConfigEntity aggregateRoot)
        {
        }

        /// <summary>
        /// Protected and not an override; returns 0 for any entity.
        /// </summary>
        protected int DoPersistNewItem(SysConfigEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// Public here, so code outside the class can call it directly; it returns 0 for any
        /// entity, as does DoPersistUpdatedItem below.
        /// </summary>
        public int DoPersistDeletedItem(SysConfigEntity aggregateRoot)
        {
            return 0;
        }

        public int DoPersistUpdatedItem(SysConfigEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// Takes no where clause and returns true unconditionally.
        /// </summary>
        public bool DoPersistExistItem()
        {
            return true;
        }

        protected IEnumerable<SysConfigEntity> DoPersistGet(string @where)
        {
            return null;
        }

        /// <summary>
        /// True for any where string, null or empty included.
        /// </summary>
        protected override bool DoExists(string @where)
        {
            return true;
        }

        /// <summary>
        /// Returns null instead of an empty sequence; both DoGetList overloads do the same.
        /// </summary>
        protected override IEnumerable<SysConfigEntity> DoGet(string @where)
        {
            return null;
        }

        protected override IEnumerable<SysConfigEntity> DoGetList(string @where, string sort)
        {
            return null;
        }

        protected override IEnumerable<SysConfigEntity> DoGetList(string @where, string sort, 
            int pageNumber, int pageSize)
        {
            return null;
        }
        #endregion

        #region 实现
        /// <summary>
        /// Returns 0 for any entity; the update and delete overrides after it do likewise.
        /// </summary>
        public override int PersistNewItem(SysConfigEntity aggregateRoot)
        {
            return 0;
        }

        public override int PersistUpdatedItem(SysConfigEntity aggregateRoot)
        {
            return 0;
        }

        public override int PersistDeletedItem(SysConfigEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// Answers true without any check.
        /// </summary>
        protected override bool DoExists()
        {
            return true;
        }

        /// <summary>
        /// Returns 0 regardless of the entity passed, null included.
        /// </summary>
        public override int PersistFinishPDFItem(SysConfigEntity aggregateRoot)
        {
            return 0;
        }

        #endregion
    }
}
