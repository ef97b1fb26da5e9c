/*
 * Maps UT_COPYFILE rows to CopyFileEntity objects on SQLite through DbHelper. DoAdd, DoRemove and
 * DoUpdate only register the entity with the shared IRepositoryContext, while the public Persist*
 * overrides build and run the insert, update and delete SQL and pass back DbHelper's result. Read
 * methods append caller-supplied where and sort text to a select that left-joins UT_CONFIG on
 * NSRSBH, so each returned entity also carries PTBM, DSPTBM, ZCM and SQM from the matching config
 * row. GetByFileName and GetNotFinished run fixed, parameterised conditions over that same join
 * instead of caller text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BRILELIN.Domain.Entities;
using System.Data;
using BRILELIN.DBUtility;
using System.Data.SQLite;

namespace BRILELIN.Domain.Repositories
{
    /// <summary>
    /// Binds the generic repository base to CopyFileEntity; each Do* hook of the base is routed to
    /// a SQL-building method in the persistence region.
    /// </summary>
    public class CopyFileRepository : Repository<CopyFileEntity>
    {
        /// <summary>
        /// DoAdd, DoRemove and DoUpdate dereference this field, and it is only assigned when the
        /// constructor receives a non-null context, so those three need a real context.
        /// </summary>
        private readonly IRepositoryContext efContext;
        public CopyFileRepository(IRepositoryContext context) : base(context)
        {
            if (context != null)
            {
                this.efContext = context;
            }
        }
        /// <summary>
        /// Adding, removing and updating run no SQL here; they hand the entity and this repository
        /// to the context, and the actual writes are in PersistNewItem, PersistDeletedItem and
        /// PersistUpdatedItem.
        /// </summary>
        protected override void DoAdd(CopyFileEntity aggregateRoot)
        {
            efContext.RegisterNew(aggregateRoot, this);
        }
        protected override void DoRemove(CopyFileEntity aggregateRoot)
        {
            efContext.RegisterDeleted(aggregateRoot, this);
        }
        protected override void DoUpdate(CopyFileEntity aggregateRoot)
        {
            efContext.RegisterModified(aggregateRoot, this);
        }
        /// <summary>
        /// The read hooks forward the caller's where and sort text unchanged into the builders
        /// below, so it must be valid SQLite for the joined select, with columns such as NSRSBH
        /// that exist in both tables qualified as a. or b.
        /// </summary>
        protected override bool DoExists(string where)
        {
             return DoPersistExistItem( where);
        }

        protected override IEnumerable<CopyFileEntity> DoGet(string where)
        {
            return DoPersistGet(where);
        }

        protected override IEnumerable<CopyFileEntity> DoGetList(string where, string sort)
        {
            return DoPersistDoGetList(where, sort);
        }

        protected override IEnumerable<CopyFileEntity> DoGetList(string where, string sort, int pageNumber, int pageSize)
        {
            return DoPersistDoGetList(where, sort, pageNumber, pageSize);
        }

        #region 持久化方法
        protected int DoPersistNewItem(CopyFileEntity aggregateRoot)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into UT_COPYFILE(");
            strSql.Append("BLLDATE, FILENAME, NSRSBH, FILEPATH, ISFINISHED, OPERATEDATE, BYZD1, BYZD2, BYZD3, BYZD4, BYZD5, BLLYEAR,MACHINENO,FPDM,FPHM,KPRQ,KPJE,GHFMC,MainXMMC,KPHJJE)");
            strSql.Append(" values (");
            strSql.Append("@BLLDATE, @FILENAME, @NSRSBH, @FILEPATH, @ISFINISHED, @OPERATEDATE, @BYZD1, @BYZD2, @BYZD3, @BYZD4, @BYZD5, @BLLYEAR,@MACHINENO,@FPDM,@FPHM,@KPRQ,@KPJE,@GHFMC,@MainXMMC,@KPHJJE)");

            // Values are assigned by array index below, so a new column needs an entry at the same
            // position in the column list, the VALUES clause and this array.
            SQLiteParameter[] Parameters ={                                      
                          new SQLiteParameter("@BLLDATE", DbType.String),
                          new SQLiteParameter("@FILENAME", DbType.String),
                          new SQLiteParameter("@NSRSBH", DbType.String),
                          new SQLiteParameter("@FILEPATH", DbType.String),
                          new SQLiteParameter("@ISFINISHED", DbType.String),
                          new SQLiteParameter("@OPERATEDATE", DbType.DateTime),
                          new SQLiteParameter("@BYZD1", DbType.String),
                          new SQLiteParameter("@BYZD2", DbType.String),
                          new SQLiteParameter("@BYZD3", DbType.String),
                          new SQLiteParameter("@BYZD4", DbType.String),
                          new SQLiteParameter("@BYZD5", DbType.String),
                          new SQLiteParameter("@BLLYEAR", DbType.String),  
                          new SQLiteParameter("@MACHINENO", DbType.String),
                          new SQLiteParameter("@FPDM", DbType.String),
                          new SQLiteParameter("@FPHM", DbType.String),
                          new SQLiteParameter("@KPRQ", DbType.DateTime),
                          new SQLiteParameter("@KPJE", DbType.String),
                          new SQLiteParameter("@GHFMC", DbType.String),
                          new SQLiteParameter("@MainXMMC", DbType.String),
                          new SQLiteParameter("@KPHJJE", DbType.Double)
              };

            Parameters[0].Value = aggregateRoot.BLLDATE;
            Parameters[1].Value = aggregateRoot.FILENAME;
            Parameters[2].Value = aggregateRoot.NSRSBH;
            Parameters[3].Value = aggregateRoot.FILEPATH;
            Parameters[4].Value = aggregateRoot.ISFINISHED;
            Parameters[5].Value = aggregateRoot.OPERATEDATE;
            Parameters[6].Value = aggregateRoot.BYZD1;
            Parameters[7].Value = aggregateRoot.BYZD2;
            Parameters[8].Value = aggregateRoot.BYZD3;
            Parameters[9].Value = aggregateRoot.BYZD4;
            Parameters[10].Value = aggregateRoot.BYZD5;
            Parameters[11].Value = aggregateRoot.BLLYEAR;
            Parameters[12].Value = aggregateRoot.MACHINENO;
            Parameters[13].Value = aggregateRoot.FPDM;
            Parameters[14].Value = aggregateRoot.FPHM;
            // KPRQ is written as text in the fixed form yyyy-MM-dd HH:mm:ss, to whole seconds,
            // even though its parameter is declared DateTime.
            Parameters[15].Value = aggregateRoot.KPRQ.ToString("yyyy-MM-dd HH:mm:ss");
            Parameters[16].Value = aggregateRoot.KPJE;
            Parameters[17].Value = aggregateRoot.GHFMC;
            Parameters[18].Value = aggregateRoot.MainXMMC;
            Parameters[19].Value = aggregateRoot.KPHJJE;
            int result = DbHelper.ExecuteNonQuery(strSql.ToString(), Parameters);
            // The zero branch and the final return give the same number, so callers receive
            // DbHelper.ExecuteNonQuery's result unchanged.
            if(Convert.ToInt32(result) == 0)
            {
                return 0;
            }
            return Convert.ToInt32(result);
        }

        protected int DoPersistUpdatedItem(CopyFileEntity aggregateRoot)
        {
            StringBuilder strSql = new StringBuilder();
            // Only the exact string "1" marks the row finished; null, "0" or any other text takes
            // the else branch, which also rewrites MACHINENO.
            if (aggregateRoot.ISFINISHED == "1")
            {
                strSql.Append("update UT_COPYFILE set IsFinished=1, FILENAME=@FILENAME, FILEPATH=@FILEPATH");
            }
            else
            {
                strSql.Append("update UT_COPYFILE set IsFinished=0, FILENAME=@FILENAME, FILEPATH=@FILEPATH,MACHINENO=@MACHINENO");
            }

            // Builds a match key from the first two underscore-separated parts of FILENAME:
            // "A_B_C.pdf" splits into 3 parts and gives "A_B", while "A_B.pdf" has only 2 parts,
            // so the key stays empty and the full FILENAME is used.
            string FileNameHouZhui = "";
            if (!string.IsNullOrEmpty(aggregateRoot.FILENAME))
            {
                string[] strSplit = aggregateRoot.FILENAME.Split('_');
                if (strSplit.Length > 2)
                {
                    FileNameHouZhui = strSplit[0] + "_" + strSplit[1];
                    FileNameHouZhui = FileNameHouZhui.Trim();
                }
            }
            
            // With a key, the pattern becomes "%A_B%", so one call can update every row whose
            // FILENAME contains that key, and each of them receives this entity's FILENAME and
            // FILEPATH.
            strSql.Append(" where FILENAME like @FILENAMELIKE");

            // @MACHINENO is supplied in both cases, though only the unfinished statement refers to
            // it.
            SQLiteParameter[] Parameters ={                                      
                          new SQLiteParameter("@FILENAME", DbType.String),
                          new SQLiteParameter("@FILEPATH", DbType.String),
                          new SQLiteParameter("@MACHINENO", DbType.String),
                          new SQLiteParameter("@FILENAMELIKE", DbType.String)
              };

            Parameters[0].Value = aggregateRoot.FILENAME;
            Parameters[1].Value = aggregateRoot.FILEPATH;
            Parameters[2].Value = aggregateRoot.MACHINENO;
            // A null FILENAME leaves the pattern null, and LIKE against NULL matches no row, so
            // nothing is updated and 0 comes back.
            Parameters[3].Value = string.IsNullOrEmpty(FileNameHouZhui) ? aggregateRoot.FILENAME : "%" + FileNameHouZhui + "%";
            int result = DbHelper.ExecuteNonQuery(strSql.ToString(), Parameters);
            if (Convert.ToInt32(result) == 0)
            {
                return 0;
            }
            return Convert.ToInt32(result);
        }

        protected int DoPersistDeletedItem(CopyFileEntity aggregateRoot) 
        {
            StringBuilder strSql = new StringBuilder();
            // Deletes every row carrying this exact FILENAME, whatever their IDs.
            strSql.Append("delete from UT_COPYFILE");
            strSql.Append(" where FILENAME=@FILENAME ");

            SQLiteParameter[] Parameters ={                                      
                          new SQLiteParameter("@FILENAME", DbType.String)
              };

            Parameters[0].Value = aggregateRoot.FILENAME;

            int result = DbHelper.ExecuteNonQuery(strSql.ToString(), Parameters);
            if (Convert.ToInt32(result) == 0)
            {
                return 0;
            }
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// 修改PDF文件生成状态
        /// </summary>
        /// <param name="aggregateRoot"></param>
        /// <returns></returns>
        public int DoPersistFinishPDFItem(CopyFileEntity aggregateRoot)
        {
            // Targets a single row by ID and overwrites ISFINISHED and BYZD3 to BYZD6 only; BYZD6
            // is written here although the insert never sets it.
            StringBuilder strSql = new StringBuilder();
            strSql.Append(" UPDATE [UT_COPYFILE] ");
            strSql.Append(" SET [ISFINISHED] =@ISFINISHED, BYZD3=@BYZD3, BYZD4=@BYZD4, BYZD5=@BYZD5, BYZD6=@BYZD6");
            strSql.Append(" WHERE [ID] = @ID ");

            SQLiteParameter[] Parameters ={                                      
                          new SQLiteParameter("@ISFINISHED", DbType.String),
                          new SQLiteParameter("@BYZD3", DbType.String),
                          new SQLiteParameter("@BYZD4", DbType.String),
                          new SQLiteParameter("@BYZD5", DbType.String),
                          new SQLiteParameter("@BYZD6", DbType.String),
                          new SQLiteParameter("@ID", DbType.Int32)
              };

            Parameters[0].Value = aggregateRoot.ISFINISHED;
            Parameters[1].Value = aggregateRoot.BYZD3;
            Parameters[2].Value = aggregateRoot.BYZD4;
            Parameters[3].Value = aggregateRoot.BYZD5;
            Parameters[4].Value = aggregateRoot.BYZD6;
            Parameters[5].Value = aggregateRoot.ID;
            int result = DbHelper.ExecuteNonQuery(strSql.ToString(), Parameters);
            if (Convert.ToInt32(result) == 0)
            {
                return 0;
            }
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// Public entry for the finish-PDF update, delegating to the method above.
        /// </summary>
        public override int PersistFinishPDFItem(CopyFileEntity aggregateRoot)
        {
            return DoPersistFinishPDFItem(aggregateRoot);
        }

        protected bool DoPersistExistItem(string where)
        {
            StringBuilder strSql = new StringBuilder();
            // Counts rows matching the appended condition; Convert.ToInt32 turns a null scalar
            // into 0, so both a zero count and no result give false.
            strSql.Append("select count(*) from  UT_COPYFILE");
            strSql.Append(" where " + where);

            SQLiteParameter[] Parameters ={                                      
                          new SQLiteParameter("@where", DbType.String)                      
              };

            Parameters[0].Value = where;

            object result = DbHelper.ExecuteScalar(strSql.ToString(), Parameters);
            if (Convert.ToInt32(result) == 0)
            {
                return false;
            }
            return true;
        }

        protected IEnumerable<CopyFileEntity> DoPersistGet(string where)
        {
            StringBuilder strSql = new StringBuilder();
            // The left join keeps copy-file rows with no UT_CONFIG match, returning null for PTBM,
            // DSPTBM, ZCM and SQM; if UT_CONFIG holds several rows for one NSRSBH, the copy-file
            // row comes back once per match.
            strSql.Append("select a.*,b.PTBM,b.DSPTBM,b.ZCM,b.SQM ");
            strSql.Append(" from UT_COPYFILE a left join UT_CONFIG b on a.NSRSBH=b.NSRSBH ");
            strSql.Append(" where " + where);

            SQLiteParameter[] Parameters ={                                      
                          new SQLiteParameter("@where", DbType.String)                      
              };

            Parameters[0].Value = where;

            return DbHelper.QueryForList<CopyFileEntity>(strSql.ToString(), Parameters);
        }

        protected IEnumerable<CopyFileEntity> DoPersistDoGetList(string where, string sort)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select a.*,b.PTBM,b.DSPTBM,b.ZCM,b.SQM ");
            strSql.Append(" from UT_COPYFILE a left join UT_CONFIG b on a.NSRSBH=b.NSRSBH");
            strSql.Append(" where " + where);
            // sort must be a non-empty SQL ordering expression, since it follows "order by"
            // directly.
            strSql.Append(" order by " + sort);

            SQLiteParameter[] Parameters ={                                      
                          new SQLiteParameter("@where", DbType.String),                      
                          new SQLiteParameter("@sort", DbType.String)                      
              };

            Parameters[0].Value = where;
            Parameters[1].Value = sort;

            return DbHelper.QueryForList<CopyFileEntity>(strSql.ToString(), Parameters);
        }

        protected IEnumerable<CopyFileEntity> DoPersistDoGetList(string where, string sort, int pageIndex, int pageSize)
        {
            StringBuilder strSql = new StringBuilder();
            // Wrapping the join in a subquery aliased a lets where and sort name the joined
            // columns without a b. prefix, and the outer "select a.*" returns them all.
            strSql.Append(" from (select a.*,b.PTBM,b.DSPTBM,b.ZCM,b.SQM ");
            strSql.Append(" from UT_COPYFILE a left join UT_CONFIG b on a.NSRSBH=b.NSRSBH) a");
            strSql.Append(" where " + where);
            strSql.Append(" order by " + sort);

            SQLiteParameter[] Parameters ={                                      
                          new SQLiteParameter("@where", DbType.String),                      
                          new SQLiteParameter("@sort", DbType.String)                      
              };

            Parameters[0].Value = where;
            Parameters[1].Value = sort;

            // The offset is pageIndex * pageSize, so paging is zero-based: pageIndex 2 with
            // pageSize 10 gives LIMIT 20,10, rows 21 to 30, and pageIndex 0 gives the first page.
            string strSqlPage = string.Format("select a.*  {0} LIMIT {1},{2}", strSql.ToString(), (pageIndex * pageSize), pageSize);
            return DbHelper.QueryForList<CopyFileEntity>(strSqlPage, Parameters).AsEnumerable();
        }


        #endregion

        public override int PersistNewItem(CopyFileEntity aggregateRoot)
        {
            return DoPersistNewItem(aggregateRoot);
        }

        public override int PersistUpdatedItem(CopyFileEntity aggregateRoot)
        {
            return DoPersistUpdatedItem(aggregateRoot);
        }

        public override int PersistDeletedItem(CopyFileEntity aggregateRoot)
        {
            return DoPersistDeletedItem(aggregateRoot);
        }

        /// <summary>
        /// 判断表中是否存在记录。
        /// </summary>
        protected override bool DoExists()
        {
            // Passing "1=1" reuses the counting query with no filter at all.
            return DoPersistExistItem("1=1");
        }

        /// <summary>
        /// 复制文件及其纳税人配置（GetByFileName、GetNotFinished 共用）。
        /// </summary>
        private const string SelectWithConfig = "select a.*,b.PTBM,b.DSPTBM,b.ZCM,b.SQM from UT_COPYFILE a left join UT_CONFIG b on a.NSRSBH=b.NSRSBH";

        /// <summary>
        /// 按文件名查询（带纳税人配置），按 ID 排序。
        /// </summary>
        public IEnumerable<CopyFileEntity> GetByFileName(string FILENAME)
        {
            // Exact equality on FILENAME, unlike the pattern match in DoPersistUpdatedItem;
            // several rows can share a name, so a list is returned.
            SQLiteParameter[] Parameters = { new SQLiteParameter("@FILENAME", DbType.String) { Value = FILENAME } };
            return DbHelper.QueryForList<CopyFileEntity>(SelectWithConfig + " where a.FILENAME=@FILENAME order by a.ID", Parameters);
        }

        /// <summary>
        /// 未生成 PDF 的文件（带纳税人配置），按 ID 排序；NSRSBH、操作时间起点为 null 时不作条件。
        /// </summary>
        public IEnumerable<CopyFileEntity> GetNotFinished(string NSRSBH, string startDate)
        {
            // A null argument binds SQL NULL, which makes its "is null" test true and drops that
            // filter; an empty string is not null and still filters, so NSRSBH "" matches only
            // rows whose NSRSBH is empty.
            SQLiteParameter[] Parameters = {
                          new SQLiteParameter("@NSRSBH", DbType.String) { Value = NSRSBH },
                          new SQLiteParameter("@STARTDATE", DbType.String) { Value = startDate }
              };
            // Only rows with ISFINISHED equal to 0 are returned, lowest ID first.
            return DbHelper.QueryForList<CopyFileEntity>(SelectWithConfig +
                " where a.ISFINISHED=0 and (@NSRSBH is null or a.NSRSBH=@NSRSBH) and (@STARTDATE is null or a.OPERATEDATE>=@STARTDATE) order by a.ID", Parameters);
        }
    }
}
