/*
 * Stores and queries UT_DownloadPdf rows in SQLite for the DownloadPdfEntity repository. DoAdd,
 * DoRemove and DoUpdate only register the entity with the repository context. The public Persist
 * overrides run the INSERT, the UPDATE keyed on FILENAME and the DELETE through DbHelper.
 * Existence checks and the Get and GetList overrides splice a caller-supplied condition and sort
 * into a SELECT that left-joins UT_PushHistory to expose downpdfid. The two paging methods merge
 * UT_DownloadPdf rows with unfinished UT_COPYFILE rows, filter them, and return one page plus a
 * total count, both built from the same clause text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BRILELIN.Domain.Entities;
using System.Data;
using BRILELIN.DBUtility;
using System.Data.SQLite;

namespace BRILELIN.Domain.Repositories
{

    public class DownloadPdfRepository : Repository<BRILELIN.Domain.Entities.DownloadPdfEntity>
    {
        /// <summary>
        /// Context that DoAdd, DoRemove and DoUpdate register entities with. It is set only when
        /// the constructor receives a non-null context.
        /// </summary>
        private readonly IRepositoryContext efContext;
        public DownloadPdfRepository(IRepositoryContext context)
            : base(context)
        {
            // A null context leaves efContext null, so DoAdd, DoRemove and DoUpdate need a
            // repository built with a real context.
            if (context != null)
            {
                efContext = context;
            }
        }
        protected override void DoAdd(BRILELIN.Domain.Entities.DownloadPdfEntity aggregateRoot)
        {
            // Only records the entity as new in the context, passing this repository along. No SQL
            // runs here; the INSERT is in DoPersistNewItem.
            this.efContext.RegisterNew<BRILELIN.Domain.Entities.DownloadPdfEntity>(aggregateRoot, this);
        }

        protected override void DoRemove(BRILELIN.Domain.Entities.DownloadPdfEntity aggregateRoot)
        {
            this.efContext.RegisterDeleted<BRILELIN.Domain.Entities.DownloadPdfEntity>(aggregateRoot, this);
        }

        protected override void DoUpdate(BRILELIN.Domain.Entities.DownloadPdfEntity aggregateRoot)
        {
            this.efContext.RegisterModified<BRILELIN.Domain.Entities.DownloadPdfEntity>(aggregateRoot, this);
        }

        protected override bool DoExists(string where)
        {
            // The where text is inserted into the SQL as written, so it must be a valid SQLite
            // condition over UT_DownloadPdf columns.
            return DoPersistExistItem(where);
        }

        protected override IEnumerable<BRILELIN.Domain.Entities.DownloadPdfEntity> DoGet(string where)
        {
            return DoPersistGet(where);
        }

        protected override IEnumerable<BRILELIN.Domain.Entities.DownloadPdfEntity> DoGetList(string where, string sort)
        {
            return DoPersistDoGetList(where, sort);
        }

        protected override IEnumerable<BRILELIN.Domain.Entities.DownloadPdfEntity> DoGetList(string where, string sort, int pageNumber, int pageSize)
        {
            return DoPersistDoGetList(where, sort, pageNumber, pageSize);
        }


        /// <summary>
        /// Inserts one row with all 18 listed columns and returns what DbHelper.ExecuteNonQuery
        /// returns, or 0 when that is null.
        /// </summary>
        protected int DoPersistNewItem(BRILELIN.Domain.Entities.DownloadPdfEntity entity)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into UT_DownloadPdf(");
            strSql.Append("BLLDATE, FILENAME, NSRSBH, FILEPATH, OPERATEDATE,BLLYEAR,PTBM,ZCM,FPQQLSH,FPDM,FPHM,KPRQ,KPJE,MACHINENO,GHFMC,MainXMMC,KPHJJE,BYZD1)");
            strSql.Append(" values (");
            strSql.Append("@BLLDATE, @FILENAME, @NSRSBH, @FILEPATH, @OPERATEDATE,@BLLYEAR,@PTBM,@ZCM,@FPQQLSH,@FPDM,@FPHM,@KPRQ,@KPJE,@MACHINENO,@GHFMC,@MainXMMC,@KPHJJE,@BYZD1)");
            // Values are assigned below by array index, so the order of this array and of the
            // assignments must stay in step. The order in the SQL text does not matter, because
            // parameters bind by name.
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@BLLDATE", DbType.String),
					new SQLiteParameter("@FILENAME", DbType.String),
					new SQLiteParameter("@NSRSBH", DbType.String),
					new SQLiteParameter("@FILEPATH", DbType.String),
                    new SQLiteParameter("@OPERATEDATE", DbType.DateTime),
                    new SQLiteParameter("@BLLYEAR", DbType.String),
                    new SQLiteParameter("@PTBM", DbType.String),
                    new SQLiteParameter("@ZCM", DbType.String),
                    new SQLiteParameter("@FPQQLSH", DbType.String),
                    new SQLiteParameter("@FPDM", DbType.String),
                    new SQLiteParameter("@FPHM", DbType.String),
                    new SQLiteParameter("@KPRQ", DbType.DateTime),
                    new SQLiteParameter("@KPJE", DbType.String),
                    new SQLiteParameter("@MACHINENO", DbType.String),
                    new SQLiteParameter("@GHFMC", DbType.String),
                    new SQLiteParameter("@MainXMMC", DbType.String),
                    new SQLiteParameter("@KPHJJE", DbType.Double),
					new SQLiteParameter("@BYZD1", DbType.String)};
            parameters[0].Value = entity.BLLDATE;
            parameters[1].Value = entity.FILENAME;
            parameters[2].Value = entity.NSRSBH;
            parameters[3].Value = entity.FILEPATH;
            parameters[4].Value = entity.OPERATEDATE;
            parameters[5].Value = entity.BLLYEAR;
            parameters[6].Value = entity.PTBM;
            parameters[7].Value = entity.ZCM;
            parameters[8].Value = entity.FPQQLSH;
            parameters[9].Value = entity.FPDM;
            parameters[10].Value = entity.FPHM;
            // KPRQ is stored as text in the pattern yyyy-MM-dd HH:mm:ss rather than as the
            // DateTime the parameter declares. The queries below compare and sort that text.
            parameters[11].Value = entity.KPRQ.ToString("yyyy-MM-dd HH:mm:ss"); 
            parameters[12].Value = entity.KPJE;
            parameters[13].Value = entity.MACHINENO;
            parameters[14].Value = entity.GHFMC;
            parameters[15].Value = entity.MainXMMC;
            parameters[16].Value = entity.KPHJJE;
            parameters[17].Value = entity.BYZD1;

            object obj = DbHelper.ExecuteNonQuery(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(obj);
            }
        }

        /// <summary>
        /// Rewrites 13 columns of every row whose FILENAME equals the entity's FILENAME. NSRSBH,
        /// PTBM, ZCM and BYZD1 are not in the SET list, so they keep their stored values.
        /// </summary>
        protected int DoPersistUpdatedItem(BRILELIN.Domain.Entities.DownloadPdfEntity entity)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" UPDATE [UT_DownloadPdf] ");
            strSql.Append(" SET [OPERATEDATE] =@OPERATEDATE,BLLDATE = @BLLDATE,BLLYEAR = @BLLYEAR, FPQQLSH =@FPQQLSH, FPDM =@FPDM, FPHM =@FPHM,KPRQ=@KPRQ,KPJE=@KPJE");
            strSql.Append(",MACHINENO=@MACHINENO,GHFMC=@GHFMC, MainXMMC=@MainXMMC,KPHJJE=@KPHJJE,FILEPATH=@FILEPATH");
            strSql.Append(" WHERE [FILENAME] = @FILENAME ");
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@OPERATEDATE", DbType.Date),
					new SQLiteParameter("@BLLDATE", DbType.String),
                    new SQLiteParameter("@BLLYEAR", DbType.String),
					new SQLiteParameter("@FILENAME", DbType.String),
					new SQLiteParameter("@FPQQLSH", DbType.String),
                    new SQLiteParameter("@FPDM", DbType.String),
                    new SQLiteParameter("@FPHM", DbType.String),
                    new SQLiteParameter("@KPRQ", DbType.String),
                    new SQLiteParameter("@KPJE", DbType.String),
                    new SQLiteParameter("@MACHINENO", DbType.String),
                    new SQLiteParameter("@GHFMC", DbType.String),
                     new SQLiteParameter("@MainXMMC", DbType.String),
                     new SQLiteParameter("@KPHJJE", DbType.Double),
                    new SQLiteParameter("@FILEPATH", DbType.String)};
            parameters[0].Value = entity.OPERATEDATE;
            parameters[1].Value = entity.BLLDATE;
            parameters[2].Value = entity.BLLYEAR;
            parameters[3].Value = entity.FILENAME;
            parameters[4].Value = entity.FPQQLSH;
            parameters[5].Value = entity.FPDM;
            parameters[6].Value = entity.FPHM;
            // Same text pattern as the insert, so updated and inserted KPRQ values sort alike.
            parameters[7].Value = entity.KPRQ.ToString("yyyy-MM-dd HH:mm:ss");
            parameters[8].Value = entity.KPJE;
            parameters[9].Value = entity.MACHINENO;
            parameters[10].Value = entity.GHFMC;
            parameters[11].Value = entity.MainXMMC;
            parameters[12].Value = entity.KPHJJE;
            parameters[13].Value = entity.FILEPATH;

            object obj = DbHelper.ExecuteNonQuery(strSql.ToString(), parameters);
            // Convert.ToInt32 turns a null result into 0, so both branches return the affected-row
            // figure, with 0 meaning no row matched.
            if (Convert.ToInt32(obj) == 0)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(obj);
            }
        }

        /// <summary>
        /// Deletes every row sharing the entity's FILENAME, not only one row, and returns the count
        /// DbHelper reports.
        /// </summary>
        protected int DoPersistDeletedItem(BRILELIN.Domain.Entities.DownloadPdfEntity aggregateRoot)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("delete from UT_DownloadPdf");
            strSql.Append(" where FILENAME=@FILENAME ");
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@FILENAME", DbType.String)};
            parameters[0].Value = aggregateRoot.FILENAME;

            object obj = DbHelper.ExecuteNonQuery(strSql.ToString(), parameters);
            if (Convert.ToInt32(obj) == 0)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(obj);
            }
        }

        /// <summary>
        /// Counts the rows matching the raw condition and returns true when the count is nonzero. A
        /// null or empty where leaves a bare WHERE in the SQL, so callers pass a condition;
        /// DoExists() passes 1=1.
        /// </summary>
        protected bool DoPersistExistItem(string where)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select count(1) from UT_DownloadPdf");
            strSql.Append(" where " + where);
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@where", DbType.String)};
            parameters[0].Value = where;

            object obj = DbHelper.ExecuteScalar(strSql.ToString(), parameters);
            if (Convert.ToInt32(obj) == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        #region paging version
        /// <summary>
        /// Returns one page of merged rows plus, through totalCount, the number of rows that pass
        /// the filters. Both queries reuse strSqlWhere, so every condition and the ORDER BY apply
        /// to the count and to the page alike.
        /// </summary>
        public List<DownloadPdfEntity> DoDownloadPdfGetListNew(ParaDownloadPdfEntity paradownloadpdfentity, int pageIndex, int pageSize, out int totalCount, string orderBy)
        {
            StringBuilder strSqlWhere = new StringBuilder();

            // First half of the UNION ALL: UT_DownloadPdf rows whose NSRSBH appears in ut_config.
            // downpdfid comes from UT_PushHistory and is null when no push history row matches.
            strSqlWhere.Append(" from (select distinct a.*,b.downpdfid from UT_DownloadPdf a left join UT_PushHistory b on a.id=b.DownPdfID inner join ut_config c on a.nsrsbh=c.nsrsbh ");
            strSqlWhere.Append("union all");
            // Second half: unfinished UT_COPYFILE rows. UNION ALL pairs columns by position, so
            // this list must follow the column order of UT_DownloadPdf followed by downpdfid. The
            // file's name and path move into byzd1 and byzd2, and downpdfid is fixed at -1 to mark
            // these rows.
            strSqlWhere.Append(@"
select a.id,a.nsrsbh,null as ptbm,null as zcm,substr(a.blldate,1,4)||'-'||substr(a.blldate,5,2)||'-'||substr(a.blldate,7,2)  as blldate,a.bllyear
, null as filename,null as operatedate,null as filepath,null as fpqqlsh,a.fpdm as fpdm,a.fphm as fphm,a.kprq  as kprq
,kpje,a.machineno,ghfmc,mainxmmc,kphjje,a.filename as byzd1,a.filepath as byzd2,a.byzd3,a.byzd4,a.byzd5,a.byzd6,a.byzd7,a.byzd8,a.byzd9,a.byzd10,null as hjse,null as jym
,-1 as downpdfid from UT_COPYFILE a inner join ut_config b on a.nsrsbh=b.nsrsbh  where a.isfinished=0");
            strSqlWhere.Append(") a");
            strSqlWhere.Append(" where 1=1 ");
            if (!string.IsNullOrEmpty(paradownloadpdfentity.NSRSBH))
            {
                strSqlWhere.Append(" and a.NSRSBH=@NSRSBH");
            }
            // All four parameters go to both queries whether or not their condition was appended.
            // Only NSRSBH, FPDM and FPHM receive values.
            SQLiteParameter[] paramenters ={
                new SQLiteParameter("@BLLDATE",DbType.String),
                new SQLiteParameter("@NSRSBH",DbType.String),
                new SQLiteParameter("@FPDM",DbType.String),
                new SQLiteParameter("@FPHM",DbType.String)
            };
            paramenters[1].Value = paradownloadpdfentity.NSRSBH;
            paramenters[2].Value = paradownloadpdfentity.FPDM;
            paramenters[3].Value = paradownloadpdfentity.FPHM;
            // The dates are parsed with Convert.ToDateTime and written into the SQL as yyyy-MM-dd
            // literals. A string that cannot be parsed throws before any query runs.
            if (!string.IsNullOrEmpty(paradownloadpdfentity.StartDate))
                strSqlWhere.Append(" and date(a.BLLDATE)>=date('" + Convert.ToDateTime(paradownloadpdfentity.StartDate).ToString("yyyy-MM-dd")+"')");
            // The end bound is the day after EndDate with a strict less-than, so every row on the
            // EndDate day itself is included.
            if(!string.IsNullOrEmpty(paradownloadpdfentity.EndDate))
                strSqlWhere.Append(" and date(a.BLLDATE)<date('" + (Convert.ToDateTime(paradownloadpdfentity.EndDate).AddDays(1)).ToString("yyyy-MM-dd") + "')");
            if (!string.IsNullOrEmpty(paradownloadpdfentity.FPDM))
            {
                strSqlWhere.Append(" and a.fpdm=@FPDM");
            }
            if (!string.IsNullOrEmpty(paradownloadpdfentity.FPHM))
            {
                strSqlWhere.Append(" and a.fphm=@FPHM");
            }

            #region 查询条件
            // downpdfid has three states. It is null for a UT_DownloadPdf row without push
            // history, a non-null value other than -1 for a row with push history, and -1 for a
            // UT_COPYFILE row. Each named case keeps one state; 全部 and unknown values add no
            // filter.
            switch (paradownloadpdfentity.DeliveryStatus)
            {
                case "全部":
                    break;
                case "已生成":
                    strSqlWhere.Append(" and a.downpdfid is null");
                    break;
                case "已交付":
                    strSqlWhere.Append(" and (a.downpdfid is not null and a.downpdfid <>-1)");
                    break;
                case "未生成":
                    strSqlWhere.Append(" and a.downpdfid =-1");
                    break;
                default:
                    break;
            }
            #endregion

            // With no orderBy the rows run by OPERATEDATE ascending. A given orderBy is inserted
            // verbatim and must name columns of the derived table a.
            if (string.IsNullOrEmpty(orderBy))
                strSqlWhere.Append(" order by a.OPERATEDATE asc ");
            else
                strSqlWhere.AppendFormat(" order by {0} ", orderBy);

            string countSql = "SELECT COUNT(*) " + strSqlWhere.ToString();
            totalCount = DbHelper.QueryForObject<int>(countSql, paramenters);

            // pageIndex is zero-based. For example, pageIndex 2 with pageSize 20 gives LIMIT
            // 40,20, which returns rows 41 to 60 of the ordered result.
            string sql = string.Format("select a.*  {0} LIMIT {1},{2}", strSqlWhere.ToString(), pageIndex* pageSize, pageSize);
            return DbHelper.QueryForList<DownloadPdfEntity>(sql, paramenters);
        }

        /// <summary>
        /// Same query as DoDownloadPdfGetListNew, except both halves also require a non-null,
        /// non-empty ut_config.ptbm, and the default order differs.
        /// </summary>
        public List<DownloadPdfEntity> DoDownloadPdfGetList(ParaDownloadPdfEntity paradownloadpdfentity,int pageIndex, int pageSize, out int totalCount, string orderBy)
        {
            StringBuilder strSqlWhere = new StringBuilder();

            // The extra ptbm test sits in the join condition, so UT_DownloadPdf rows whose NSRSBH
            // matches only ut_config rows without a ptbm are left out.
            strSqlWhere.Append(" from (select distinct a.*,b.downpdfid from UT_DownloadPdf a left join UT_PushHistory b on a.id=b.DownPdfID inner join ut_config c on a.nsrsbh=c.nsrsbh and (c.ptbm is not null and c.ptbm<>'')");
            strSqlWhere.Append("union all");
            strSqlWhere.Append(@"
select a.id,a.nsrsbh,null as ptbm,null as zcm,substr(a.blldate,1,4)||'-'||substr(a.blldate,5,2)||'-'||substr(a.blldate,7,2)  as blldate,a.bllyear
, null as filename,null as operatedate,null as filepath,null as fpqqlsh,a.fpdm as fpdm,a.fphm as fphm,a.kprq  as kprq
,kpje,a.machineno,ghfmc,mainxmmc,kphjje,a.filename as byzd1,a.filepath as byzd2,a.byzd3,a.byzd4,a.byzd5,a.byzd6,a.byzd7,a.byzd8,a.byzd9,a.byzd10,null as hjse,null as jym
,-1 as downpdfid from UT_COPYFILE a inner join ut_config b on a.nsrsbh=b.nsrsbh and (b.ptbm is not null and b.ptbm<>'') where a.isfinished=0");
            strSqlWhere.Append(") a");
            strSqlWhere.Append(" where 1=1 ");
            if (!string.IsNullOrEmpty(paradownloadpdfentity.NSRSBH))
            {
                strSqlWhere.Append(" and a.NSRSBH=@NSRSBH");
            }
            SQLiteParameter[] paramenters ={
                new SQLiteParameter("@BLLDATE",DbType.String),
                new SQLiteParameter("@NSRSBH",DbType.String),
                new SQLiteParameter("@FPDM",DbType.String),
                new SQLiteParameter("@FPHM",DbType.String)
            };
            paramenters[1].Value = paradownloadpdfentity.NSRSBH;
            paramenters[2].Value = paradownloadpdfentity.FPDM;
            paramenters[3].Value = paradownloadpdfentity.FPHM;
            if (!string.IsNullOrEmpty(paradownloadpdfentity.StartDate))
                strSqlWhere.Append(" and date(a.BLLDATE)>=date('" + Convert.ToDateTime(paradownloadpdfentity.StartDate).ToString("yyyy-MM-dd") + "')");
            if (!string.IsNullOrEmpty(paradownloadpdfentity.EndDate))
                strSqlWhere.Append(" and date(a.BLLDATE)<date('" + (Convert.ToDateTime(paradownloadpdfentity.EndDate).AddDays(1)).ToString("yyyy-MM-dd") + "')");
            if (!string.IsNullOrEmpty(paradownloadpdfentity.FPDM))
            {
                strSqlWhere.Append(" and a.fpdm=@FPDM");
            }
            if (!string.IsNullOrEmpty(paradownloadpdfentity.FPHM))
            {
                strSqlWhere.Append(" and a.fphm=@FPHM");
            }

            #region 查询条件
            // Same downpdfid mapping as in DoDownloadPdfGetListNew: null, other than -1, or -1.
            switch (paradownloadpdfentity.DeliveryStatus)
            {
                case "全部":
                    break;
                case "已生成":
                    strSqlWhere.Append(" and a.downpdfid is null");
                    break;
                case "已交付":
                    strSqlWhere.Append(" and (a.downpdfid is not null and a.downpdfid <>-1)");
                    break;
                case "未生成":
                    strSqlWhere.Append(" and a.downpdfid =-1");
                    break;
                default:
                    break;
            }
            #endregion

            // The default order puts the latest KPRQ first and breaks ties by FPDM and then FPHM,
            // both descending.
            if (string.IsNullOrEmpty(orderBy))
                strSqlWhere.Append(" order by a.kprq desc, a.fpdm desc, a.fphm desc");
            else
                strSqlWhere.AppendFormat(" order by {0} ", orderBy);

            string countSql = "SELECT COUNT(*) " + strSqlWhere.ToString();
            totalCount = DbHelper.QueryForObject<int>(countSql, paramenters);

            // Offset is pageIndex times pageSize, as in DoDownloadPdfGetListNew.
            string sql = string.Format("select a.*  {0} LIMIT {1},{2}", strSqlWhere.ToString(), pageIndex* pageSize, pageSize);
            return DbHelper.QueryForList<DownloadPdfEntity>(sql, paramenters);
        }

        #endregion

        /// <summary>
        /// Returns every matching row with its downpdfid. A row with several UT_PushHistory entries
        /// appears once per entry. Column names in where should use the a or b alias where both
        /// tables share a name.
        /// </summary>
        protected IEnumerable<BRILELIN.Domain.Entities.DownloadPdfEntity> DoPersistGet(string where)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select a.* ,b.downpdfid from UT_DownloadPdf a left join UT_PushHistory b on a.id=b.DownPdfID");
            strSql.Append(" where " + where);
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@where", DbType.String)};
            parameters[0].Value = where;
            return DbHelper.QueryForList<DownloadPdfEntity>(strSql.ToString(), parameters);

        }

        /// <summary>
        /// Like DoPersistGet, plus an ORDER BY built from the raw sort text.
        /// </summary>
        protected IEnumerable<BRILELIN.Domain.Entities.DownloadPdfEntity> DoPersistDoGetList(string where, string sort)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select a.* ,b.downpdfid from UT_DownloadPdf a left join UT_PushHistory b on a.id=b.DownPdfID");
            strSql.Append(" where " + where);
            strSql.Append(" order by " + sort);
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@where", DbType.String),
					new SQLiteParameter("@sort", DbType.String)};
            parameters[0].Value = where;
            parameters[1].Value = sort;
            return DbHelper.QueryForList<DownloadPdfEntity>(strSql.ToString(), parameters);

        }

        protected IEnumerable<BRILELIN.Domain.Entities.DownloadPdfEntity> DoPersistDoGetList(string where, string sort, int pageIndex, int pageSize)
        {
            // The LIMIT placeholders are named @offset and @size, so DbHelper.PageParameters must
            // supply parameters with those names.
            string strSql = "select a.* ,b.downpdfid from UT_DownloadPdf a left join UT_PushHistory b on a.id=b.DownPdfID where " + where + " order by " + sort + " LIMIT @offset, @size";
            return DbHelper.QueryForList<DownloadPdfEntity>(strSql, DbHelper.PageParameters(pageIndex, pageSize));
        }

        public override int PersistNewItem(BRILELIN.Domain.Entities.DownloadPdfEntity aggregateRoot)
        {
            // Runs the INSERT immediately; the return value is DoPersistNewItem's row figure.
            return DoPersistNewItem(aggregateRoot);
        }

        public override int PersistUpdatedItem(BRILELIN.Domain.Entities.DownloadPdfEntity aggregateRoot)
        {
            return DoPersistUpdatedItem(aggregateRoot);
        }

        public override int PersistDeletedItem(BRILELIN.Domain.Entities.DownloadPdfEntity aggregateRoot)
        {
            return DoPersistDeletedItem(aggregateRoot);
        }

        /// <summary>
        /// Looks up by exact FILENAME. The left join can give one row per UT_PushHistory entry, and
        /// which one comes back is left to DbHelper.QueryForObject.
        /// </summary>
        public DownloadPdfEntity DownloadPdfGetFirstByFileName(string fileName)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select a.* ,b.downpdfid from UT_DownloadPdf a left join UT_PushHistory b on a.id=b.DownPdfID where a.FILENAME = @FILENAME");

            SQLiteParameter[] parameters = {
					new SQLiteParameter("@FILENAME", DbType.String)};
            parameters[0].Value = fileName;
            return DbHelper.QueryForObject<DownloadPdfEntity>(strSql.ToString(), parameters);
        }

        public override int PersistFinishPDFItem(DownloadPdfEntity aggregateRoot)
        {
            // Finishing a PDF item inserts a new row through the same path as PersistNewItem. It
            // does not update an existing row with the same FILENAME.
            return DoPersistNewItem(aggregateRoot);
        }

        /// <summary>
        /// 判断表中是否存在记录。
        /// </summary>
        protected override bool DoExists()
        {
            // Passes 1=1 so the count covers the whole table.
            return DoPersistExistItem("1=1");
        }
    }
}
