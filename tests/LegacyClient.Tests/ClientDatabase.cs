using System;
using System.Data.SQLite;
using System.IO;
using System.Xml;
using BRILELIN.DBUtility;

namespace LegacyClient.Tests
{
    /// <summary>
    /// A client database in a temp folder, made the way the client's first-run page (InitializeScript)
    /// makes it: a new file, ChangePassword, then per table of InitializeScript.xml each node marked
    /// IsRun="true", in its order.
    /// </summary>
    public sealed class ClientDatabase : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "brilelin-client-" + Guid.NewGuid().ToString("N"));

        public ClientDatabase()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "DB"));
            DbHelper.DatabasePath = Path.Combine(Folder, "DB", "BRILELIN.db3");
            SQLiteConnection.CreateFile(DbHelper.DatabasePath);
            using (var connection = new SQLiteConnection("Data Source=" + DbHelper.DatabasePath))
            {
                connection.Open();
                connection.ChangePassword("DB_PASSWORD_PLACEHOLDER");
            }
            var script = new XmlDocument();
            script.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InitializeScript.xml"));
            foreach (XmlNode table in script.SelectSingleNode("//Tables").ChildNodes)
            {
                foreach (var step in new[] { "Create", "Alter", "SetupData", "UpdateSql", "Drop" })
                {
                    var node = table[step];
                    if (node.Attributes["IsRun"].Value == "true")
                    {
                        DbHelper.ExecuteNonQuery(node.InnerText, null);
                    }
                }
            }
        }

        public long Count(string sql)
        {
            return Convert.ToInt64(DbHelper.ExecuteScalar(sql, null));
        }

        public void Dispose()
        {
            DbHelper.DatabasePath = null;
            Directory.Delete(Folder, true);
        }
    }
}
