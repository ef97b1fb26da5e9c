/*
 * Keeps the system configuration in the SQLite table UT_SysConfig; the entity carries an ID and
 * twenty string settings, Config1 to Config20. Add, remove and update only register the entity
 * with the repository context, and the public Persist overrides run the SQL in the DoPersist
 * methods. An update builds its SET list by reflecting over the entity's properties and applies
 * the values to every row of the table. Deletion matches on the Config1 and Config2 pair, and the
 * generic where/sort queries splice caller text into the SQL.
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
    public class SysConfigRepository:Repository<SysConfigEntity>
    {
        /// <summary>
        /// Stays null when the constructor gets a null context; DoAdd, DoRemove and DoUpdate call
        /// through it.
        /// </summary>
        private readonly IRepositoryContext efContext;

        public SysConfigRepository(IRepositoryContext context)
            : base(context)
        {
            if (context != null)
            {
                efContext = context;
            }
        }

        /// <summary>
        /// Only registers the entity with the context and passes this repository along; the insert
        /// SQL is in DoPersistNewItem.
        /// </summary>
        protected override void DoAdd(SysConfigEntity aggregateRoot)
        { 
            efContext.RegisterNew<SysConfigEntity>(aggregateRoot, this);
        }

        protected override void DoRemove(SysConfigEntity aggregateRoot)
        {
            efContext.RegisterDeleted(aggregateRoot, this); 
        }

        protected override void DoUpdate(SysConfigEntity aggregateRoot)
        { 
            efContext.RegisterModified<SysConfigEntity>(aggregateRoot, this);
        }

        /// <summary>
        /// Writes all twenty settings into one new row, with no ID in the column list. A null or
        /// zero result from the helper gives 0; otherwise the helper's count is returned.
        /// </summary>
        protected int DoPersistNewItem(SysConfigEntity aggregateRoot)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into UT_SysConfig(");
            strSql.Append("Config1, Config2, Config3, Config4, Config5, Config6, Config7, Config8, Config9,Config10,Config11,Config12,Config13,Config14,Config15,Config16,Config17,Config18,Config19,Config20)");
            strSql.Append(" values (");
            strSql.Append("@Config1, @Config2, @Config3, @Config4, @Config5, @Config6, @Config7, @Config8, @Config9,@Config10,@Config11,@Config12,@Config13,@Config14,@Config15,@Config16,@Config17,@Config18,@Config19,@Config20)");
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@Config1", DbType.String),
                    new SQLiteParameter("@Config2", DbType.String),
                    new SQLiteParameter("@Config3", DbType.String),
                    new SQLiteParameter("@Config4", DbType.String),
                    new SQLiteParameter("@Config5", DbType.String),
                    new SQLiteParameter("@Config6", DbType.String),
                    new SQLiteParameter("@Config7", DbType.String),
                    new SQLiteParameter("@Config8", DbType.String),
                    new SQLiteParameter("@Config9", DbType.String),
                    new SQLiteParameter("@Config10", DbType.String),
                    new SQLiteParameter("@Config11", DbType.String),
                    new SQLiteParameter("@Config12", DbType.String),
                    new SQLiteParameter("@Config13", DbType.String),
                    new SQLiteParameter("@Config14", DbType.String),
                    new SQLiteParameter("@Config15", DbType.String),
                    new SQLiteParameter("@Config16", DbType.String),
                    new SQLiteParameter("@Config17", DbType.String),
                    new SQLiteParameter("@Config18", DbType.String),
                    new SQLiteParameter("@Config19", DbType.String),
                    new SQLiteParameter("@Config20", DbType.String)                    
                    };
            parameters[0].Value = aggregateRoot.Config1;
            parameters[1].Value = aggregateRoot.Config2;
            parameters[2].Value = aggregateRoot.Config3;
            parameters[3].Value = aggregateRoot.Config4;
            parameters[4].Value = aggregateRoot.Config5;
            parameters[5].Value = aggregateRoot.Config6;
            parameters[6].Value = aggregateRoot.Config7;
            parameters[7].Value = aggregateRoot.Config8;
            parameters[8].Value = aggregateRoot.Config9;
            parameters[9].Value = aggregateRoot.Config10;
            parameters[10].Value = aggregateRoot.Config11;
            parameters[11].Value = aggregateRoot.Config12;
            parameters[12].Value = aggregateRoot.Config13;
            parameters[13].Value = aggregateRoot.Config14;
            parameters[14].Value = aggregateRoot.Config15;
            parameters[15].Value = aggregateRoot.Config16;
            parameters[16].Value = aggregateRoot.Config17;
            parameters[17].Value = aggregateRoot.Config18;
            parameters[18].Value = aggregateRoot.Config19;
            parameters[19].Value = aggregateRoot.Config20;
            var result = DbHelper.ExecuteNonQuery(strSql.ToString(), parameters);
            if (result == null || Convert.ToInt32(result) == 0)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Deletes every row whose Config1 and Config2 both equal the entity's. The other eighteen
        /// settings and ID play no part, so all rows that share that pair are removed together.
        /// </summary>
        public int DoPersistDeletedItem(SysConfigEntity aggregateRoot)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("delete from UT_SysConfig");
            strSql.Append(" where Config1=@Config1 And Config2=@Config2 ");
            SQLiteParameter[] paramets={
					new SQLiteParameter("@Config1", DbType.String),
                    new SQLiteParameter("@Config2", DbType.String)};
            paramets[0].Value = aggregateRoot.Config1;
            paramets[1].Value = aggregateRoot.Config2;
            var result = DbHelper.ExecuteNonQuery(strSql.ToString(), paramets);
            if (Convert.ToInt32(result) == 0)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(result);
            }
        }

        public int DoPersistUpdatedItem(SysConfigEntity aggregateRoot)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("Update UT_SysConfig Set ");
            foreach (System.Reflection.PropertyInfo prop in aggregateRoot.GetType().GetProperties())
            {
                if (prop.Name != "ID")
                {
                    strSql.Append(prop.Name + "=@" + prop.Name + ",");
                }
            }
            // Drops the comma left after the last assignment.
            var sqlStr = strSql.ToString().Substring(0, strSql.Length - 1);
            // The condition 1=1 matches every row, so all rows in UT_SysConfig receive the same
            // values.
            sqlStr += " where 1=1";
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@Config1", DbType.String),
                    new SQLiteParameter("@Config2", DbType.String),
                    new SQLiteParameter("@Config3", DbType.String),
                    new SQLiteParameter("@Config4", DbType.String),
                    new SQLiteParameter("@Config5", DbType.String),
                    new SQLiteParameter("@Config6", DbType.String),
                    new SQLiteParameter("@Config7", DbType.String),
                    new SQLiteParameter("@Config8", DbType.String),
                    new SQLiteParameter("@Config9", DbType.String),
                    new SQLiteParameter("@Config10", DbType.String),
                    new SQLiteParameter("@Config11", DbType.String),
                    new SQLiteParameter("@Config12", DbType.String),
                    new SQLiteParameter("@Config13", DbType.String),
                    new SQLiteParameter("@Config14", DbType.String),
                    new SQLiteParameter("@Config15", DbType.String),
                    new SQLiteParameter("@Config16", DbType.String),
                    new SQLiteParameter("@Config17", DbType.String),
                    new SQLiteParameter("@Config18", DbType.String),
                    new SQLiteParameter("@Config19", DbType.String),
                    new SQLiteParameter("@Config20", DbType.String)                    
                    };
            // i advances for every non-ID property, null or not, so the k-th such property always
            // fills parameters[k-1]. For example, the third non-ID property (Config3 when the
            // order is Config1 to Config20) sets parameters[2], which is @Config3.
            int i = 0;
            foreach (System.Reflection.PropertyInfo prop in aggregateRoot.GetType().GetProperties())
            {
                if (prop.Name != "ID")
                {
                    // A null property leaves that parameter without a value. Any other value is
                    // stored as its ToString text, so a number or a date is written as a string.
                    if (prop.GetValue(aggregateRoot, null) != null)
                    {
                        parameters[i].Value = prop.GetValue(aggregateRoot, null).ToString();
                    }
                    i++;
                }
            }
            // Both branches return the helper's count, and zero is returned when it reports none.
            var result = DbHelper.ExecuteNonQuery(sqlStr, parameters);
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
        /// Counts the rows with no condition; true when the table holds at least one row.
        /// </summary>
        public bool DoPersistExistItem()
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select count(1) from UT_SysConfig");
            SQLiteParameter[] paramets ={new SQLiteParameter()};
            var result = DbHelper.ExecuteScalar(strSql.ToString(), paramets);
            if (Convert.ToInt32(result) >= 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The where text is appended as raw SQL after WHERE, for example Config1='x'.
        /// </summary>
        protected IEnumerable<SysConfigEntity> DoPersistGet(string where)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select * from UT_SysConfig");
            strSql.Append(" where " + where);
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@where",DbType.String) 
			};
            parameters[0].Value = where;
            return DbHelper.QueryForList<SysConfigEntity>(strSql.ToString(),parameters);
        }

        protected override IEnumerable<SysConfigEntity> DoGet(string where)
        {
            return DoPersistGet(where);
        }

        public override int PersistNewItem(SysConfigEntity aggregateRoot)
        {
            return this.DoPersistNewItem(aggregateRoot);
        }

        public override int PersistUpdatedItem(SysConfigEntity aggregateRoot)
        {
            return this.DoPersistUpdatedItem(aggregateRoot);
        }

        public override int PersistDeletedItem(SysConfigEntity aggregateRoot)
        {
            return this.DoPersistDeletedItem(aggregateRoot);
        }

        protected override bool DoExists()
        {
            return this.DoPersistExistItem();
        }

        /// <summary>
        /// Finishing is treated as the same all-rows update as PersistUpdatedItem.
        /// </summary>
        public override int PersistFinishPDFItem(SysConfigEntity aggregateRoot)
        {
            return this.DoPersistUpdatedItem(aggregateRoot);
        }

        protected override bool DoExists(string @where)
        {
            var parameters = new[] { new SQLiteParameter("@where", DbType.String) { Value = @where } };
            // The condition is concatenated into the count query text; a count above zero gives
            // true.
            return Convert.ToInt32(DbHelper.ExecuteScalar("select count(1) from UT_SysConfig where " + @where, parameters)) > 0;
        }

        protected override IEnumerable<SysConfigEntity> DoGetList(string @where, string sort)
        {
            // Both where and sort are raw SQL text, for example "1=1" and "ID"; nothing is bound.
            return DbHelper.QueryForList<SysConfigEntity>("select * from UT_SysConfig where " + @where + " order by " + sort, null);
        }

        protected override IEnumerable<SysConfigEntity> DoGetList(string @where, string sort, int pageNumber, int pageSize)
        {
            // @offset and @size are filled by DbHelper.PageParameters from pageNumber and
            // pageSize.
            return DbHelper.QueryForList<SysConfigEntity>("select * from UT_SysConfig where " + @where + " order by " + sort + " LIMIT @offset, @size", DbHelper.PageParameters(pageNumber, pageSize));
        }
    }
}
