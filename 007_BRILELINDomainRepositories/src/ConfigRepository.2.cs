/*
 * Stores and reads configuration rows of the SQLite table UT_Config, keyed by the NSRSBH column.
 * The Do* add, remove and update overrides only register entities with the repository context. The
 * Persist* overrides write to the table directly through DbHelper with parameterized SQL. The
 * query methods splice caller-supplied where and sort text into SELECT statements and map the rows
 * to ConfigEntity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using BRILELIN.Domain.Entities;
using BRILELIN.DBUtility;
using System.Data.Common;
using System.Data.SQLite;

namespace BRILELIN.Domain.Repositories
{
    public class ConfigRepository:Repository<ConfigEntity>
    {
        /// <summary>
        /// Receives the entities passed to the Do* add, remove and update methods, so those methods
        /// need a non-null context.
        /// </summary>
        private readonly IRepositoryContext efContext;
        public ConfigRepository(IRepositoryContext context) : base(context)
        {
            // A null context leaves efContext null, so DoAdd, DoRemove and DoUpdate would throw
            // NullReferenceException.
            if (context != null)
            {
                this.efContext = context;
            }
        }
        protected override void DoAdd(ConfigEntity aggregateRoot)
        {
            efContext.RegisterNew(aggregateRoot, this);
        }
        protected override void DoRemove(ConfigEntity aggregateRoot)
        {
            efContext.RegisterDeleted(aggregateRoot, this);
        }
        protected override void DoUpdate(ConfigEntity aggregateRoot)
        {
            efContext.RegisterModified(aggregateRoot, this);
        }
        /// <summary>
        /// where is a raw SQLite condition such as NSRSBH='X', passed on as written.
        /// </summary>
        protected override bool DoExists(string where)
        {
            return DoPersistExistItem(where);
        }
        protected override IEnumerable<ConfigEntity> DoGet(string where)
        {
            return DoPersistGet(where);
        }
        protected override IEnumerable<ConfigEntity> DoGetList(string where, string sort)
        {
            return DoPersistDoGetList(where, sort);
        }
        /// <summary>
        /// pageNumber counts from zero; see the LIMIT arithmetic in DoPersistDoGetList.
        /// </summary>
        protected override IEnumerable<ConfigEntity> DoGetList(string where, string sort, int pageNumber, int pageSize)
        {
            return DoPersistDoGetList(where, sort, pageNumber, pageSize);
        }
        /// <summary>
        /// Inserts a row that has only NSRSBH set, leaving the other columns to the table's
        /// defaults, and returns the affected-row count from DbHelper.
        /// </summary>
        protected int DoPersistNewItem(ConfigEntity aggregateRoot)
        {
            var sql = new StringBuilder();
            sql.Append("insert into UT_Config(NSRSBH) values(@NSRSBH)");
            var parms = new[]
                                    {
                                        new SQLiteParameter("@NSRSBH",DbType.String)
                                    };
            parms[0].Value = aggregateRoot.NSRSBH;
            object objResult = DbHelper.ExecuteNonQuery(sql.ToString(), parms);
            // A null result and a zero count both come back as 0, so callers can test a single
            // value.
            if (objResult == null)
            {
                return 0;
            }

            if (Convert.ToInt32(objResult) == 0)
            {
                return 0;
            }
            return Convert.ToInt32(objResult);
        }
        /// <summary>
        /// Overwrites all seven data columns of the row whose NSRSBH matches the entity. If no row
        /// matches, nothing is inserted and the method returns 0.
        /// </summary>
        protected int DoPersistUpdatedItem(ConfigEntity entity)
        {
            var sql = new StringBuilder();
            sql.Append("Update UT_Config Set PTBM = @PTBM, DSPTBM = @DSPTBM, ZCM = @ZCM, SQM = @SQM,BYZD1=@BYZD1, XMLPATH=@XMLPATH, BYZD2=@BYZD2  ");
            sql.Append("where NSRSBH = @NSRSBH");
            var parms = new[]
                                    {
                                        new SQLiteParameter("@NSRSBH",DbType.String),
                                        new SQLiteParameter("@PTBM",DbType.String),
                                        new SQLiteParameter("@DSPTBM",DbType.String),
                                        new SQLiteParameter("@ZCM",DbType.String),
                                        new SQLiteParameter("@SQM",DbType.String),
                                        new SQLiteParameter("@BYZD1",DbType.String),
                                        new SQLiteParameter("@XMLPATH",DbType.String),
                                        new SQLiteParameter("@BYZD2",DbType.String)
                                    };
            parms[0].Value = entity.NSRSBH;
            parms[1].Value = entity.PTBM;
            parms[2].Value = entity.DSPTBM;
            parms[3].Value = entity.ZCM;
            parms[4].Value = entity.SQM;
            parms[5].Value = entity.BYZD1;
            parms[6].Value = entity.XMLPATH;
            parms[7].Value = entity.BYZD2;
            object objResult = DbHelper.ExecuteNonQuery(sql.ToString(), parms);
            if (Convert.ToInt32(objResult) == 0)
            {
                return 0;
            }
            return Convert.ToInt32(objResult);
        }
        /// <summary>
        /// Deletes one row by exact NSRSBH, or, when NSRSBH holds a parenthesized list, deletes
        /// every row whose NSRSBH is not in that list.
        /// </summary>
        protected int DoPersistDeletedItem(ConfigEntity aggregateRoot)
        {
            var sql = new StringBuilder();
            var reStr = aggregateRoot.NSRSBH;
            var listParms = new List<SQLiteParameter>();
            if (reStr.Contains("("))
            {
                // Strips the outer parentheses and splits on commas. For example, ('A','B''C')
                // gives the two items 'A' and 'B''C'.
                var items = reStr.Trim().TrimStart('(').TrimEnd(')').Split(',');
                var names = new List<string>();
                for (int i = 0; i < items.Length; i++)
                {
                    var name = "@NSRSBH" + i;
                    names.Add(name);
                    // Each item loses its surrounding quotes, and doubled quotes are reduced to
                    // one, so 'B''C' binds as B'C under the name @NSRSBH1.
                    listParms.Add(new SQLiteParameter(name, DbType.String) { Value = items[i].Trim().Trim('\'').Replace("''", "'") });
                }
                // With the example above, this builds the statement delete from UT_Config where
                // NSRSBH not in (@NSRSBH0,@NSRSBH1), which keeps only rows A and B'C.
                sql.Append("delete from UT_Config where NSRSBH not in (" + string.Join(",", names) + ")");
            }
            else
            {
                // Without a parenthesis, the whole NSRSBH string is matched exactly through
                // @NSRSBH.
                sql.Append("delete from UT_Config where NSRSBH = @NSRSBH");
            }
            var parms = new[]
                                    {
                                        new SQLiteParameter("@NSRSBH",DbType.String)
                                    };
            parms[0].Value = aggregateRoot.NSRSBH;
            int iCount = DbHelper.ExecuteNonQuery(sql.ToString(), parms.Concat(listParms).ToArray());
            if (Convert.ToInt32(iCount) == 0)
            {
                return 0;
            }
            return Convert.ToInt32(iCount);
        }
        protected bool DoPersistExistItem(string where)
        {
            var sql = new StringBuilder();
            sql.Append("select count(1) from UT_Config");
            // The condition text becomes part of the SQL itself. An empty where leaves a bare
            // "where", which SQLite rejects.
            sql.Append(" where " + where);
            var parms = new[]
                                    {
                                        new SQLiteParameter("@where",DbType.String)
                                    };
            parms[0].Value = @where;
            object objResult = DbHelper.ExecuteScalar(sql.ToString(), parms);
            // Any count above zero means at least one row satisfies the condition.
            if (Convert.ToInt32(objResult) == 0)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns every matching row mapped to ConfigEntity, with no paging.
        /// </summary>
        protected IEnumerable<ConfigEntity> DoPersistGet(string where)
        {
            var sql = new StringBuilder();
            sql.Append("select * from ut_config");
            sql.Append(" where " + where);
            var parms = new[]
                                    {
                                        new SQLiteParameter("@where",DbType.String)
                                    };
            parms[0].Value = @where;
            return DbHelper.QueryForList<ConfigEntity>(sql.ToString(), parms);

        }
        /// <summary>
        /// sort is inserted after "order by" as written, so it must be valid ORDER BY text such as
        /// NSRSBH desc.
        /// </summary>
        protected IEnumerable<ConfigEntity> DoPersistDoGetList(string where, string sort)
        {
            var sql = new StringBuilder();
            sql.Append("select * from ut_config");
            sql.Append(" where " + where);
            sql.Append(" order by " + sort);
            var parms = new[]
                                    {
                                        new SQLiteParameter("@where",DbType.String),
                                        new SQLiteParameter("@sort",DbType.String)
                                    };
            parms[0].Value = @where;
            parms[1].Value = sort;
            return DbHelper.QueryForList<ConfigEntity>(sql.ToString(), parms);
        }
        /// <summary>
        /// Wraps the table in a subquery aliased a, so the where and sort text can refer to its
        /// columns with or without the a. prefix.
        /// </summary>
        protected IEnumerable<ConfigEntity> DoPersistDoGetList(string where, string sort, int pageIndex, int pageSize)
        {
            var sql = new StringBuilder();
            sql.Append(" from (select * from ut_config) a ");
            sql.Append(" where " + where);
            sql.Append(" order by " + sort);
            var parms = new[]
                                    {
                                        new SQLiteParameter("@where",DbType.String),
                                        new SQLiteParameter("@sort",DbType.String)
                                    };
            parms[0].Value = @where;
            parms[1].Value = sort;

            // SQLite's LIMIT offset,count is used, with offset = pageIndex * pageSize. For
            // example, pageIndex 2 and pageSize 10 give LIMIT 20,10, which returns rows 21 to 30
            // of the sorted result.
            string strSql = string.Format(@"select a.*  {0} LIMIT {1},{2}", sql.ToString(), pageIndex * pageSize,
                                           pageSize);
            var ienmData = DbHelper.QueryForList<ConfigEntity>(strSql, parms).AsEnumerable();
            return ienmData;
        }

        public override int PersistNewItem(ConfigEntity aggregateRoot)
        {
            return DoPersistNewItem(aggregateRoot);
        }

        public override int PersistUpdatedItem(ConfigEntity aggregateRoot)
        {
            return DoPersistUpdatedItem(aggregateRoot);
        }

        public override int PersistDeletedItem(ConfigEntity aggregateRoot)
        {
            return DoPersistDeletedItem(aggregateRoot);
        }

        /// <summary>
        /// This inserts a new row exactly as PersistNewItem does, setting only NSRSBH.
        /// </summary>
        public override int PersistFinishPDFItem(ConfigEntity aggregateRoot)
        {
            return DoPersistNewItem(aggregateRoot);
        }

        /// <summary>
        /// The parameterless existence check is not available here, so callers must use the
        /// overload that takes a where condition.
        /// </summary>
        protected override bool DoExists()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// 按纳税人识别号查询。
        /// </summary>
        public IEnumerable<ConfigEntity> GetByNSRSBH(string NSRSBH)
        {
            // The value is bound as a parameter, so quotes inside NSRSBH need no escaping.
            // Matching is exact, and an unknown value yields an empty sequence from the query.
            var parms = new[] { new SQLiteParameter("@NSRSBH", DbType.String) { Value = NSRSBH } };
            return DbHelper.QueryForList<ConfigEntity>("select * from UT_Config where NSRSBH=@NSRSBH", parms);
        }
    }
}
