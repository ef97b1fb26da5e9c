/*
 * Wraps DownloadPdfEntity in a repository over Repository<DownloadPdfEntity> and adds paged list
 * queries and a lookup by file name. None of its members read their arguments or reach storage.
 * The void hooks do nothing, existence checks give true, queries give null, and persist calls give
 * 0. The two paged list methods also set their out totalCount to 0, so a caller always gets a zero
 * count next to a null list.
 */
using System.Collections.Generic;
using BRILELIN.Domain;
using BRILELIN.Domain.Entities;
using BRILELIN.Domain.IRepositories;
using BRILELIN.DBUtility.SQLite;
using BRILELIN.DBUtility;
using System.Data.SQLite;

namespace BRILELIN.Domain.Repositories
{
    /// <summary>
    /// Repository
    /// </summary>
    public class DownloadPdfRepository : Repository<DownloadPdfEntity>
    {
        #region 优化
        protected override void DoAdd(DownloadPdfEntity aggregateRoot)
        {
        }

        protected override void DoRemove(DownloadPdfEntity aggregateRoot)
        {
        }

        protected override void DoUpdate(DownloadPdfEntity aggregateRoot)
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
        /// Returns null, not an empty sequence, so callers must null-check before enumerating; both
        /// DoGetList overloads do the same.
        /// </summary>
        protected override IEnumerable<DownloadPdfEntity> DoGet(string @where)
        {
            return null;
        }
        protected override IEnumerable<DownloadPdfEntity> DoGetList(string @where, string sort)
        {
            return null;
        }
        protected override IEnumerable<DownloadPdfEntity> DoGetList(string @where, string sort,
            int pageNumber, int pageSize)
        {
            return null;
        }
        /// <summary>
        /// Protected helpers of this class, not overrides, each returning a fixed 0, true or null.
        /// </summary>
        protected int DoPersistNewItem(DownloadPdfEntity entity)
        {
            return 0;
        }

        protected int DoPersistUpdatedItem(DownloadPdfEntity entity)
        {
            return 0;
        }

        protected int DoPersistDeletedItem(DownloadPdfEntity aggregateRoot)
        {
            return 0;
        }

        protected bool DoPersistExistItem(string @where)
        {
            return true;
        }

        /// <summary>
        /// Sets totalCount to 0 before returning null, since C# requires an out parameter to be
        /// assigned on every path. The filter, paging and orderBy arguments are never read, so
        /// pageIndex 3 with pageSize 20 still yields a count of 0 and a null list.
        /// </summary>
        public List<DownloadPdfEntity> DoDownloadPdfGetListNew(ParaDownloadPdfEntity paradownloadpdfentity,
         int pageIndex, int pageSize, out int totalCount, string orderBy)
        {
            totalCount = 0;
            return null;
        }

        /// <summary>
        /// Same contract as DoDownloadPdfGetListNew: for any input it gives totalCount 0 and a null
        /// list.
        /// </summary>
        public List<DownloadPdfEntity> DoDownloadPdfGetList(ParaDownloadPdfEntity paradownloadpdfentity,
        int pageIndex, int pageSize, out int totalCount, string orderBy)
        {
            totalCount = 0;
            return null;
        }

        protected IEnumerable<DownloadPdfEntity> DoPersistGet(string @where)
        {
            return null;
        }
        protected IEnumerable<DownloadPdfEntity> DoPersistDoGetList(string @where, string sort)
        {
            return null;
        }

        protected IEnumerable<DownloadPdfEntity> DoPersistDoGetList(string @where, string sort,
           int pageIndex, int pageSize)
        {
            return null;
        }
        #endregion

        #region 实现
        /// <summary>
        /// Returns 0 for any entity, null included; the update, delete and finish overrides below
        /// do the same.
        /// </summary>
        public override int PersistNewItem(DownloadPdfEntity aggregateRoot)
        {
            return 0;
        }

        public override int PersistUpdatedItem(DownloadPdfEntity aggregateRoot)
        {
            return 0;
        }

        public override int PersistDeletedItem(DownloadPdfEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// Returns null for every fileName, so a caller must check for null before reading the
        /// entity's properties.
        /// </summary>
        public DownloadPdfEntity DownloadPdfGetFirstByFileName(string fileName)
        {
            return null;
        }

        public override int PersistFinishPDFItem(DownloadPdfEntity aggregateRoot)
        {
            return 0;
        }

        /// <summary>
        /// The parameterless existence check answers true unconditionally.
        /// </summary>
        protected override bool DoExists()
        {
            return true;
        }
        #endregion
    }
}
