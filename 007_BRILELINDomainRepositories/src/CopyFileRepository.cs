using System.Collections.Generic;
using BRILELIN.Domain.Entities;
using BRILELIN.DBUtility;
using BRILELIN.Infrastructure.Data;
using BRILELIN.Domain.Specifications;

namespace BRILELIN.Domain.Repositories
{
    /// <summary>
    /// 资料副本数据库访问实现类。
    /// </summary>
    public class CopyFileRepository : Repository<CopyFileEntity>
    {
        /// <summary>
        /// 添加后，提交数据到数据库中。
        /// </summary>
        /// <param name="aggregateRoot">实体类对象。</param>
        protected override void DoAdd(CopyFileEntity aggregateRoot)
        {            
        }

        /// <summary>
        /// 移除后，提交数据到数据库中。
        /// </summary>
        /// <param name="aggregateRoot">实体类对象。</param>
        protected override void DoRemove(CopyFileEntity aggregateRoot)
        {            
        }

        /// <summary>
        /// 修改后，提交数据到数据库中。
        /// </summary>
        /// <param name="aggregateRoot">实体类对象。</param>
        protected override void DoUpdate(CopyFileEntity aggregateRoot)
        {
        }

        /// <summary>
        /// 判断指定标识符的实体类对象是否存在。
        /// </summary>
        /// <param name="where">Linq查询表达式。</param>
        /// <returns>存在标识 布尔值。</returns>
        protected override bool DoExists(string where)
        {
            // Always reports true whatever the where text holds, even when it is empty or null. A
            // caller that checks existence before adding will therefore always take the "already
            // exists" path.
            return true;
        }

        /// <summary>
        /// 获取指定标识符的实体类对象。
        /// </summary>
        /// <param name="where">Linq查询表达式。</param>
        /// <returns>实体类对象。</returns>
        protected override IEnumerable<CopyFileEntity> DoGet(string where)
        {
            // Returns null rather than an empty sequence, so any caller that enumerates the result
            // without a null check throws NullReferenceException.
            return null;
        }

        /// <summary>
        /// 获取指定条件的实体类列表。
        /// </summary>
        /// <param name="where">Linq查询表达式。</param>
        /// <returns>符合条件的实体类集合。</returns>
        protected override IEnumerable<CopyFileEntity> DoGetList(string where, string sort)
        {
            // Null for any condition and sort text; sort is not applied.
            return null;
        }

        /// <summary>
        /// 分页获取指定条件的实体类列表。
        /// </summary>
        /// <param name="where">Linq查询表达式。</param>
        /// <returns>符合条件的实体类集合。</returns>
        protected override IEnumerable<CopyFileEntity> DoGetList(string where, string sort, int pageNumber, int pageSize)
        {
            // Null for every page, so callers get no results and no page count.
            return null;
        }

        #region IPersistRepository members

        /// <summary>
        /// 添加实体类对象到数据库中。
        /// </summary>
        /// <param name="aggregateRoot">实体类对象。</param>
        protected int DoPersistNewItem(CopyFileEntity aggregateRoot)
        {
            // Always 0 affected rows, so a caller cannot tell success from failure by this count.
            return 0;
        }

        /// <summary>
        /// 修改实体类对象到数据库中。
        /// </summary>
        /// <param name="aggregateRoot">实体类对象。</param>
        protected int DoPersistUpdatedItem(CopyFileEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// 移除实体类对象到数据库中。
        /// </summary>
        /// <param name="aggregateRoot">实体类对象。</param>
        protected int DoPersistDeletedItem(CopyFileEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// Public and returns 0 without touching the entity, so calling it directly records
        /// nothing.
        /// </summary>
        public int DoPersistFinishPDFItem(CopyFileEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// Returns 0 and writes no PDF-finished state. This is the public override that callers
        /// reach; DoPersistFinishPDFItem is not called from it.
        /// </summary>
        public override int PersistFinishPDFItem(CopyFileEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// 判断指定标识符的实体类对象是否存在。
        /// </summary>
        /// <param name="where">Linq查询表达式。</param>
        /// <returns>存在标识 布尔值。</returns>
        protected bool DoPersistExistItem(string where)
        {
            // Returns true for every condition, matching DoExists, so both existence paths agree.
            return true;
        }

        /// <summary>
        /// 获取指定标识符的实体类对象。
        /// </summary>
        /// <param name="where">Linq查询表达式。</param>
        /// <returns>查询结果 null表示没有查询到。</returns>
        protected IEnumerable<CopyFileEntity> DoPersistGet(string where)
        {
            // Null means "not found", as the summary says, and here that is the result for every
            // condition.
            return null;
        }

        /// <summary>
        /// 获取指定条件的实体类对象。
        /// </summary>
        /// <param name="where">Linq查询表达式。</param>
        /// <returns>符合条件的实体类集合。</returns>
        protected IEnumerable<CopyFileEntity> DoPersistDoGetList(string where, string sort)
        {
            // Null for every condition and sort.
            return null;
        }

        /// <summary>
        /// 分页获取指定条件的实体类对象。
        /// </summary>
        /// <param name="where">Linq查询表达式。</param>
        /// <returns>符合条件的实体类集合。</returns>
        protected IEnumerable<CopyFileEntity> DoPersistDoGetList(string where, string sort, int pageIndex, int pageSize)
        {
            // Null for every page index and size, including zero or negative values.
            return null;
        }        
        #endregion

        #region Basic Class Methods

        /// <summary>
        /// 添加实体类对象到数据库中。
        /// </summary>
        /// <param name="aggregateRoot">实体类对象。</param>
        public override int PersistNewItem(CopyFileEntity aggregateRoot)
        {
            // Returns 0 and stores nothing, so no new record is written.
            return 0;
        }

        /// <summary>
        /// 修改实体类对象到数据库中。
        /// </summary>
        /// <param name="aggregateRoot">实体类对象。</param>
        public override int PersistUpdatedItem(CopyFileEntity aggregateRoot)
        {
            // Returns 0; the entity's changes are not written.
            return 0;
        }

        /// <summary>
        /// 移除实体类对象到数据库中。
        /// </summary>
        /// <param name="aggregateRoot">实体类对象。</param>
        public override int PersistDeletedItem(CopyFileEntity aggregateRoot)
        {
            // Returns 0; no record is removed.
            return 0;
        }

        /// <summary>
        /// 判断Id指定的实体类对象是否存在。
        /// </summary>
        /// <returns>存在标识 布尔值。</returns>
        protected override bool DoExists()
        {
            // Always true and reads no Id, so an existence check based on the identifier never
            // reports a missing record.
            return true;
        }
        #endregion
    }
}
