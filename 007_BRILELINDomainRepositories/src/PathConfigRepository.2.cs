/*
 * Maps UT_ConfigPath rows, each pairing an NSRSBH with an XMLPATH and BYZD1, to PathConfigEntity
 * objects on SQLite through DbHelper. DoAdd, DoRemove and DoUpdate only register the entity with
 * the IRepositoryContext, and the public Persist* overrides run the SQL. Deletion has two modes
 * chosen by the shape of NSRSBH: a single value removes that identifier's rows, while a
 * parenthesised list removes every row whose NSRSBH is not in the list. Reads append
 * caller-supplied where and sort text to plain selects over this one table, and GetByNSRSBH offers
 * a fixed, parameterised lookup.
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
    public class PathConfigRepository : Repository<PathConfigEntity>
    {
        /// <summary>
        /// Used by DoAdd, DoRemove and DoUpdate, which therefore need the constructor to have
        /// received a non-null context, the only case in which this is assigned.
        /// </summary>
        private readonly IRepositoryContext efContext;
        public PathConfigRepository(IRepositoryContext context) : base(context)
        {
            if (context != null)
            {
                this.efContext = context;
            }
        }
        /// <summary>
        /// Registration only; the insert itself is in PersistNewItem.
        /// </summary>
        protected override void DoAdd(PathConfigEntity aggregateRoot)
        {
            efContext.RegisterNew(aggregateRoot, this);
        }

        protected override void DoRemove(PathConfigEntity aggregateRoot)
        {
            efContext.RegisterDeleted(aggregateRoot, this);
        }

        protected override void DoUpdate(PathConfigEntity aggregateRoot)
        {
            efContext.RegisterModified(aggregateRoot, this);
        }

        protected override bool DoExists(string where)
        {
             return DoPersistExistItem( where);
        }

        protected override IEnumerable<PathConfigEntity> DoGet(string where)
        {
            return DoPersistGet(where);
        }

        protected override IEnumerable<PathConfigEntity> DoGetList(string where, string sort)
        {
            return DoPersistDoGetList(where, sort);
        }

        protected override IEnumerable<PathConfigEntity> DoGetList(string where, string sort, int pageNumber, int pageSize)
        {
            return DoPersistDoGetList(where, sort, pageNumber, pageSize);
        }

        #region 持久化方法
        protected int DoPersistNewItem(PathConfigEntity aggregateRoot)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into UT_ConfigPath(NSRSBH, XMLPATH, BYZD1) values(@NSRSBH, @XMLPATH, @BYZD1)");

            SQLiteParameter[] Parameters = {
                                       new SQLiteParameter("@NSRSBH", DbType.String),
                                       new SQLiteParameter("@XMLPATH", DbType.String),
                                       new SQLiteParameter("@BYZD1", DbType.String)
                                   };
            Parameters[0].Value = aggregateRoot.NSRSBH;
            Parameters[1].Value = aggregateRoot.XMLPATH;
            Parameters[2].Value = aggregateRoot.BYZD1;
            object result = DbHelper.ExecuteNonQuery(strSql.ToString(), Parameters);
            // Returns 0 for a null or zero result, otherwise the value from
            // DbHelper.ExecuteNonQuery as is.
            if (result == null || Convert.ToInt32(result) == 0)
            {
                return 0;
            }
            return Convert.ToInt32(result);
        }

        protected int DoPersistUpdatedItem(PathConfigEntity entity)
        {
            StringBuilder strSql = new StringBuilder();
            // BYZD1 is set from @XMLPATH, so after an update both columns hold the same path; the
            // row must match both NSRSBH and ID, so a mismatched pair updates nothing and returns
            // 0.
            strSql.Append("Update UT_ConfigPath Set XMLPATH = @XMLPATH, BYZD1=@XMLPATH ");
            strSql.Append(" where NSRSBH = @NSRSBH and ID= @ID");

            SQLiteParameter[] Parameters ={
                                       new SQLiteParameter("@NSRSBH", DbType.String),
                                       new SQLiteParameter("@ID", DbType.String),
                                       new SQLiteParameter("@XMLPATH", DbType.String)
                                   };
            Parameters[0].Value = entity.NSRSBH;
            Parameters[1].Value = entity.ID;
            Parameters[2].Value = entity.XMLPATH;

            object result = DbHelper.ExecuteNonQuery(strSql.ToString(), Parameters);
            if (Convert.ToInt32(result) == 0)
            {
                return 0;
            }
            return Convert.ToInt32(result);
        }

        protected int DoPersistDeletedItem(PathConfigEntity aggregateRoot) 
        {
            StringBuilder strSql = new StringBuilder();
            SQLiteParameter[] Parameters;

            // NSRSBH must be non-null, since Contains is called on it; a value containing "(" is
            // read as a list of identifiers to keep, anything else as the single identifier to
            // delete.
            if (aggregateRoot.NSRSBH.Contains("("))
            {
                List<string> names = new List<string>();
                List<SQLiteParameter> listParameters = new List<SQLiteParameter>();
                // Example: "('X1','Y''2', )" trims to "'X1','Y''2', ", splits into three items,
                // skips the blank one, strips the surrounding quotes and turns '' into ', giving
                // X1 and Y'2.
                string list = aggregateRoot.NSRSBH.Trim().TrimStart('(').TrimEnd(')');
                foreach (string item in list.Split(','))
                {
                    string value = item.Trim();
                    if (value.Length == 0)
                    {
                        continue;
                    }
                    if (value.Length >= 2 && value.StartsWith("'") && value.EndsWith("'"))
                    {
                        value = value.Substring(1, value.Length - 2).Replace("''", "'");
                    }
                    // Names come from the running parameter count, so skipped blank items leave no
                    // gaps: @NSRSBH0, @NSRSBH1 and so on.
                    string name = "@NSRSBH" + listParameters.Count;
                    SQLiteParameter parameter = new SQLiteParameter(name, DbType.String);
                    parameter.Value = value;
                    listParameters.Add(parameter);
                    names.Add(name);
                }
                // NOT IN deletes every row whose NSRSBH is absent from the list, so only the
                // listed identifiers keep their paths; for the example this reads "not in
                // (@NSRSBH0,@NSRSBH1)", and rows with a NULL NSRSBH survive because NOT IN yields
                // NULL for them.
                strSql.Append("delete from UT_ConfigPath where NSRSBH not in (" + string.Join(",", names) + ")");
                Parameters = listParameters.ToArray();
            }
            else
            {
                // A single identifier removes all of its path rows, whatever their IDs.
                strSql.Append("delete from UT_ConfigPath where NSRSBH =@NSRSBH");
                Parameters = new SQLiteParameter[] {
                          new SQLiteParameter("@NSRSBH", DbType.String)
              };
                Parameters[0].Value = aggregateRoot.NSRSBH;
            }

            int result = DbHelper.ExecuteNonQuery(strSql.ToString(), Parameters);
            if (Convert.ToInt32(result) == 0)
            {
                return 0;
            }
            return Convert.ToInt32(result);
        }

        protected bool DoPersistExistItem(string where)
        {
            StringBuilder strSql = new StringBuilder();
            // Counts rows matching the appended condition; a nonzero count means at least one
            // exists, and a null scalar converts to 0 and gives false.
            strSql.Append("select count(1) from UT_ConfigPath");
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

        protected IEnumerable<PathConfigEntity> DoPersistGet(string where)
        {
            StringBuilder strSql = new StringBuilder();
            // The where text goes in as written and may be any SQLite condition over UT_ConfigPath
            // columns.
            strSql.Append("select * from UT_ConfigPath");
            strSql.Append(" where " + where);

            SQLiteParameter[] Parameters ={                                      
                          new SQLiteParameter("@where", DbType.String)                      
              };

            Parameters[0].Value = where;

            return DbHelper.QueryForList<PathConfigEntity>(strSql.ToString(), Parameters);
        }

        protected IEnumerable<PathConfigEntity> DoPersistDoGetList(string where, string sort)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select * from UT_ConfigPath");
            // sort must be a non-empty ordering expression, since it follows "order by" directly.
            strSql.Append(" where " + where);
            strSql.Append(" order by " + sort);

            SQLiteParameter[] Parameters ={                                      
                          new SQLiteParameter("@where", DbType.String),                      
                          new SQLiteParameter("@sort", DbType.String)                      
              };

            Parameters[0].Value = where;
            Parameters[1].Value = sort;

            return DbHelper.QueryForList<PathConfigEntity>(strSql.ToString(), Parameters);
        }

        protected IEnumerable<PathConfigEntity> DoPersistDoGetList(string where, string sort, int pageIndex, int pageSize)
        {
            StringBuilder strSql = new StringBuilder();
            // The subquery is aliased a so the shared "select a.* ... LIMIT" form below applies;
            // the offset is pageIndex * pageSize, so pageIndex 1 with pageSize 20 gives LIMIT
            // 20,20, rows 21 to 40.
            strSql.Append(" from (select * from UT_ConfigPath) a ");
            strSql.Append(" where " + where);
            strSql.Append(" order by " + sort);

            SQLiteParameter[] Parameters ={                                      
                          new SQLiteParameter("@where", DbType.String),                      
                          new SQLiteParameter("@sort", DbType.String)                      
              };

            Parameters[0].Value = where;
            Parameters[1].Value = sort;
            string strSqlPage = string.Format("select a.*  {0} LIMIT {1},{2}", strSql.ToString(), (pageIndex * pageSize), pageSize);
            return DbHelper.QueryForList<PathConfigEntity>(strSqlPage, Parameters).AsEnumerable();
        }


        #endregion

        public override int PersistNewItem(PathConfigEntity aggregateRoot)
        {
            return DoPersistNewItem(aggregateRoot);
        }

        public override int PersistUpdatedItem(PathConfigEntity aggregateRoot)
        {
            return DoPersistUpdatedItem(aggregateRoot);
        }

        public override int PersistDeletedItem(PathConfigEntity aggregateRoot)
        {
            return DoPersistDeletedItem(aggregateRoot);
        }

        /// <summary>
        /// For path configs the finish-PDF hook runs the insert, so calling it adds a new
        /// UT_ConfigPath row exactly as PersistNewItem does.
        /// </summary>
        public override int PersistFinishPDFItem(PathConfigEntity aggregateRoot)
        {
            return DoPersistNewItem(aggregateRoot);
        }

        /// <summary>
        /// 判断表中是否存在记录。
        /// </summary>
        protected override bool DoExists()
        {
            // Passing "1=1" reuses the counting query with no filter.
            return DoPersistExistItem("1=1");
        }

        /// <summary>
        /// 按纳税人识别号查询其全部路径（按 ID 排序）。
        /// </summary>
        public IEnumerable<PathConfigEntity> GetByNSRSBH(string NSRSBH)
        {
            // Returns every path row for the identifier, lowest ID first; a null NSRSBH binds
            // NULL, and "= NULL" is never true, so it matches no rows.
            SQLiteParameter[] Parameters = { new SQLiteParameter("@NSRSBH", DbType.String) { Value = NSRSBH } };
            return DbHelper.QueryForList<PathConfigEntity>("select * from UT_ConfigPath where NSRSBH=@NSRSBH order by ID", Parameters);
        }
    }
}
