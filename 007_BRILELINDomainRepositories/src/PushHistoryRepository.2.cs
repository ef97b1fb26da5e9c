/*
 * Reads and writes push-history records in the SQLite table UT_PushHistory, each linked by
 * DownPdfID to a row of UT_DownloadPdf. Add, remove and update calls only register the entity with
 * the repository context. The SQL for insert, update and delete runs in the DoPersist methods,
 * which the public Persist overrides call. The generic where/sort queries splice caller-supplied
 * text into the statement. The invoice and tax-number queries bind every value as a named
 * parameter and also select download columns (BLLDATE, BLLYEAR, FILENAME, NSRSBH) next to the
 * push-history columns.
 */
using BRILELIN.DBUtility;
using BRILELIN.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Text;

namespace BRILELIN.Domain.Repositories
{
    public class PushHistoryRepository : Repository<PushHistoryEntity>
    {
         /// <summary>
         /// Set only when the constructor receives a non-null context; DoAdd, DoRemove and DoUpdate
         /// all call through it.
         /// </summary>
         private readonly IRepositoryContext efContext;

        public PushHistoryRepository(IRepositoryContext context)
            : base(context)
        {
            if (context != null)
            {
                efContext = context;
            }
        }

        /// <summary>
        /// Passes this repository together with the entity; no SQL runs here, because the insert
        /// itself is DoPersistNewItem.
        /// </summary>
        protected override  void DoAdd(PushHistoryEntity aggregateRoot)
        {
            efContext.RegisterNew<PushHistoryEntity>(aggregateRoot, this);
        }

        protected override void DoRemove(PushHistoryEntity aggregateRoot)
        {
            efContext.RegisterDeleted(aggregateRoot, this);
        }

        protected override void DoUpdate(PushHistoryEntity aggregateRoot)
        {
            efContext.RegisterModified<PushHistoryEntity>(aggregateRoot, this);
        }

        protected override bool DoExists(string where)
        {
            return this.DoPersistExistItem(where);
        }

        protected override IEnumerable<PushHistoryEntity> DoGet(string where)
        {
           return this.DoPersistGet(where);
        }

        protected override IEnumerable<PushHistoryEntity> DoGetList(string where, string sort)
        {
            return this.DoPersistDoGetList(where, sort);
        }

        protected override IEnumerable<PushHistoryEntity> DoGetList(string where, string sort, int pageNumber, int pageSize)
        {
            return this.DoPersistDoGetList(where, sort, pageNumber, pageSize);
        }

        /// <summary>
        /// Inserts the five data columns and supplies no ID. Both branches of the check below
        /// return Convert.ToInt32(result), so the caller gets the helper's count, zero included.
        /// </summary>
        protected int DoPersistNewItem(PushHistoryEntity entity)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into UT_PushHistory(");
            strSql.Append("DownPdfID, FPTSLSH, Mail, Phone, OPERATEDATE)");
            strSql.Append(" values (");
            strSql.Append("@DownPdfID, @FPTSLSH, @Mail, @Phone, @OPERATEDATE)");
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@DownPdfID", DbType.String),
					new SQLiteParameter("@FPTSLSH", DbType.String),
                    new SQLiteParameter("@Mail", DbType.String),
                    new SQLiteParameter("@Phone", DbType.String),
                    new SQLiteParameter("@OPERATEDATE", DbType.DateTime)
                    };
            parameters[0].Value = entity.DownPdfID;
            parameters[1].Value = entity.FPTSLSH;
            parameters[2].Value = entity.Mail;
            parameters[3].Value = entity.Phone;
            parameters[4].Value = entity.OPERATEDATE;
            var result =DbHelper.ExecuteNonQuery(strSql.ToString(), parameters);
            if (Convert.ToInt32(result) == 0)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Matches the row by ID and rewrites FPTSLSH, Mail, Phone and OPERATEDATE; DownPdfID is
        /// not in the SET list, so this path never moves a record to another download row.
        /// </summary>
        protected int DoPersistUpdatedItem(PushHistoryEntity entity)
        {
            SQLiteParameter[] parameters = {
                    new SQLiteParameter("@ID", DbType.Int32) { Value = entity.ID },
                    new SQLiteParameter("@FPTSLSH", DbType.String) { Value = entity.FPTSLSH },
                    new SQLiteParameter("@Mail", DbType.String) { Value = entity.Mail },
                    new SQLiteParameter("@Phone", DbType.String) { Value = entity.Phone },
                    new SQLiteParameter("@OPERATEDATE", DbType.DateTime) { Value = entity.OPERATEDATE }
            };
            return DbHelper.ExecuteNonQuery("update UT_PushHistory set FPTSLSH=@FPTSLSH, Mail=@Mail, Phone=@Phone, OPERATEDATE=@OPERATEDATE where ID=@ID", parameters);
        }

        protected int DoPersistDeletedItem(PushHistoryEntity aggregateRoot)
        {
            // Deletes by ID only; an ID with no row changes nothing, and the helper's result is
            // returned as is.
            SQLiteParameter[] parameters = { new SQLiteParameter("@ID", DbType.Int32) { Value = aggregateRoot.ID } };
            return DbHelper.ExecuteNonQuery("delete from UT_PushHistory where ID=@ID", parameters);
        }

        protected bool DoPersistExistItem(string where)
        {
            // The where text goes into the SQL verbatim, so callers pass a full condition such as
            // DownPdfID=7; any count above zero gives true.
            return Convert.ToInt32(DbHelper.ExecuteScalar("select count(1) from UT_PushHistory where " + where, null)) > 0;
        }

        protected IEnumerable<PushHistoryEntity> DoPersistGet(string where)
        {
            StringBuilder strSql = new StringBuilder();
            // UT_DownloadPdf is the left side of the LEFT JOIN, so a download with no push history
            // still yields one row whose b columns, ID included, are NULL. The where text follows
            // the join and may refer to alias a or b.
            strSql.Append("select b.ID,b.DownPdfID,b.FPTSLSH,b.Mail,b.Phone,b.OPERATEDATE,a.BLLDATE,a.BLLYEAR,a.FILENAME,a.NSRSBH from UT_DownloadPdf a left join UT_PushHistory b on a.id=b.DownPdfID");
            strSql.Append(" where " + where);
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@where",DbType.String) 
			};
            parameters[0].Value = where;
            return DbHelper.QueryForList<PushHistoryEntity>(strSql.ToString(),parameters);
        }

        protected IEnumerable<PushHistoryEntity> DoPersistDoGetList(string where, string sort)
        {
            // Both where and sort are spliced in as SQL text, for example where "1=1" and sort
            // "OPERATEDATE DESC"; no values are bound.
            return DbHelper.QueryForList<PushHistoryEntity>("select * from UT_PushHistory where " + where + " order by " + sort, null);
        }

        protected IEnumerable<PushHistoryEntity> DoPersistDoGetList(string where, string sort, int pageIndex, int pageSize)
        {
            // The LIMIT offset and size come from the @offset and @size parameters that
            // DbHelper.PageParameters builds from pageIndex and pageSize.
            return DbHelper.QueryForList<PushHistoryEntity>("select * from UT_PushHistory where " + where + " order by " + sort + " LIMIT @offset, @size", DbHelper.PageParameters(pageIndex, pageSize));
        }

        public List<PushHistoryEntity> GetListPushHistory(int pageSize, int pageIndex, string NSRSBH, DateTime? start, DateTime? end, out int totalCount)
        {
            // The FROM/WHERE/ORDER BY tail is built once and shared by the count query and the
            // page query, so both use the same filter and the same parameter array.
            StringBuilder fromSql = new StringBuilder();
            fromSql.Append(" FROM UT_PushHistory ph ");
            fromSql.Append(" INNER JOIN UT_DownloadPdf dp on ph.DownPdfID = dp.ID ");
            fromSql.Append(" WHERE dp.NSRSBH = @NSRSBH ");
            // A null start or end binds as NULL, which makes the IS NULL test true and drops that
            // bound; a bound that is given is inclusive.
            fromSql.Append(" AND (@Start IS NULL OR ph.OPERATEDATE >= @Start) ");
            fromSql.Append(" AND (@End IS NULL OR ph.OPERATEDATE <= @End) ");
            fromSql.Append(" ORDER BY ph.OPERATEDATE DESC ");
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@NSRSBH",DbType.String),
                    new SQLiteParameter("@Start",DbType.DateTime),
                    new SQLiteParameter("@End",DbType.DateTime)
			};
            parameters[0].Value = NSRSBH;
            parameters[1].Value = start;
            parameters[2].Value = end;
            string countSql = "SELECT COUNT(*) " + fromSql.ToString();
            // totalCount counts every matching row before paging, so callers can work out the
            // number of pages.
            totalCount = DbHelper.QueryForObject<int>(countSql, parameters);
            // pageIndex is zero-based and offset = pageIndex * pageSize, so pageIndex 2 with
            // pageSize 10 gives LIMIT 20,10, rows 21 to 30 in newest-first order.
            string pageSql = string.Format("SELECT ph.*,dp.BLLDATE,dp.BLLYEAR,dp.FILENAME,dp.NSRSBH  {0} LIMIT {1},{2}", fromSql.ToString(), (pageIndex) * pageSize, pageSize);
            return DbHelper.QueryForList<PushHistoryEntity>(pageSql.ToString(), parameters);
        }

        public override int PersistNewItem(PushHistoryEntity aggregateRoot)
        {
            return this.DoPersistNewItem(aggregateRoot);
        }

        public override int PersistUpdatedItem(PushHistoryEntity aggregateRoot)
        {
            return this.DoPersistUpdatedItem(aggregateRoot);
        }

        public override int PersistDeletedItem(PushHistoryEntity aggregateRoot)
        {
            return this.DoPersistDeletedItem(aggregateRoot);
        }

        /// <summary>
        /// Finishing a PDF item is handled as an ordinary update by ID.
        /// </summary>
        public override int PersistFinishPDFItem(PushHistoryEntity aggregateRoot)
        {
            return this.DoPersistUpdatedItem(aggregateRoot);
        }

        /// <summary>
        /// Takes FPHM first and FPDM second. The SQL parameters are bound by name, so the array
        /// order (FPDM, then FPHM) does not matter. DISTINCT on ph.Mail yields one entity per
        /// different address, and the query fills only Mail.
        /// </summary>
        public List<PushHistoryEntity> GetMailHistoryList(string FPHM, string FPDM)
        {
            StringBuilder fromSql = new StringBuilder();
            fromSql.Append(" FROM UT_PushHistory ph ");
            fromSql.Append(" INNER JOIN UT_DownloadPdf dp on ph.DownPdfID = dp.ID ");
            fromSql.Append(" WHERE dp.FPDM = @FPDM and dp.FPHM = @FPHM ");
            fromSql.Append(" ORDER BY ph.OPERATEDATE DESC ");
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@FPDM",DbType.String),
                    new SQLiteParameter("@FPHM",DbType.String)
			};
            parameters[0].Value = FPDM;
            parameters[1].Value = FPHM;

            string pageSql = string.Format("SELECT distinct ph.Mail {0}", fromSql.ToString());
            return DbHelper.QueryForList<PushHistoryEntity>(pageSql.ToString(), parameters);
        }

        /// <summary>
        /// 判断表中是否存在记录。
        /// </summary>
        protected override bool DoExists()
        {
            // The condition 1=1 is true for every row, so the result is true as soon as the table
            // holds any row.
            return DoPersistExistItem("1=1");
        }

        /// <summary>
        /// 与不带 Type 的重载相同；Type 不改变查询结果。
        /// </summary>
        public List<PushHistoryEntity> GetListPushHistory(int pageSize, int pageIndex, string NSRSBH, DateTime? start, DateTime? end, int Type, out int totalCount)
        {
            return GetListPushHistory(pageSize, pageIndex, NSRSBH, start, end, out totalCount);
        }

        /// <summary>
        /// 某张发票（发票代码与号码）的推送记录，最新的在前。
        /// </summary>
        public IEnumerable<PushHistoryEntity> GetHistoryEntity(string FPHM, string FPDM)
        {
            SQLiteParameter[] parameters = {
                    new SQLiteParameter("@FPDM", DbType.String) { Value = FPDM },
                    new SQLiteParameter("@FPHM", DbType.String) { Value = FPHM }
            };
            // Unlike GetMailHistoryList, every push row comes back with its download columns, so
            // an address pushed twice appears twice.
            return DbHelper.QueryForList<PushHistoryEntity>("SELECT ph.*,dp.BLLDATE,dp.BLLYEAR,dp.FILENAME,dp.NSRSBH FROM UT_PushHistory ph INNER JOIN UT_DownloadPdf dp on ph.DownPdfID = dp.ID WHERE dp.FPDM = @FPDM and dp.FPHM = @FPHM ORDER BY ph.OPERATEDATE DESC", parameters);
        }
    }
}
