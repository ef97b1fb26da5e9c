using System.Data.SQLite;
using System.IO;
using BRILELIN.DBUtility;
using BRILELIN.InvoicePush.DataObjects;

namespace BRILELIN.InvoicePush.Helper
{
    /// <summary>
    /// Queries the client's database, DB\BRILELIN.db3 in the client's folder (APPConfig.DZFPPath).
    /// </summary>
    public static class Sqlite
    {
        public static T QueryForObject<T>(string sql)
        {
            return QueryForObject<T>(sql, null);
        }

        /// <summary>
        /// The first row mapped by column name onto T, or default when there is none.
        /// </summary>
        public static T QueryForObject<T>(string sql, SQLiteParameter[] parameters)
        {
            DbHelper.DatabasePath = Path.Combine((APPConfig.DZFPPath ?? string.Empty).TrimEnd('\\', '/'), "DB", "BRILELIN.db3");
            return DbHelper.QueryForObject<T>(sql, parameters);
        }
    }
}
