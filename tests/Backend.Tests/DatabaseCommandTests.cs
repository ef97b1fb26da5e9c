using Brilelin.Tools;
using MySqlConnector;

namespace Backend.Tests;

public class DatabaseCommandTests
{
    private static Task<int> Run(TempFolder folder, params string[] args) => Program.Main([.. args, "--root", folder.Path]);

    [Fact]
    public async Task InitCreatesTheBaseStateOnceOnSqlite()
    {
        using var folder = new TempFolder();
        var path = folder.File("exam.sqlite");
        Assert.Equal(0, await Run(folder, "database", "init", "--path", path));
        Assert.Equal(0, await Run(folder, "database", "init", "--path", path));
        Assert.Equal(20, TempFolder.Scalar(path, "SELECT schema_version FROM schema_metadata WHERE id = 1"));
        Assert.Equal(1, TempFolder.Scalar(path, "SELECT COUNT(*) FROM users WHERE id = 'usr_admin' AND role = 'admin'"));
        Assert.Equal(1, TempFolder.Scalar(path, "SELECT COUNT(*) FROM organization"));
        Assert.Equal(4, TempFolder.Scalar(path, "SELECT COUNT(*) FROM number_rule_segments"));
        Assert.Equal(4, TempFolder.Scalar(path, "SELECT COUNT(*) FROM admission_number_rules"));
        Assert.Equal(5, TempFolder.Scalar(path, "SELECT COUNT(*) FROM workflow_definitions"));
    }

    [Fact]
    public async Task ResetRebuildsAnEmptyDatabaseAndKeepsABackupOnSqlite()
    {
        using var folder = new TempFolder();
        var path = folder.File("exam.sqlite");
        Assert.Equal(0, await Run(folder, "database", "init", "--path", path));
        TempFolder.Scalar(path, "INSERT INTO schools (id, name, code) VALUES ('school_x', 'X', 'X1'); SELECT 1");

        Assert.Equal(1, await Run(folder, "database", "reset", "--path", path));
        Assert.Equal(0, await Run(folder, "database", "reset", "--path", path, "--dry-run"));
        Assert.Equal(1, TempFolder.Scalar(path, "SELECT COUNT(*) FROM schools"));

        Assert.Equal(0, await Run(folder, "database", "reset", "--path", path, "--confirm-target", path));
        Assert.Equal(0, TempFolder.Scalar(path, "SELECT COUNT(*) FROM schools"));
        Assert.Equal(1, TempFolder.Scalar(path, "SELECT COUNT(*) FROM users"));
        var backup = Assert.Single(Directory.GetFiles(folder.Path, "exam.sqlite.backup-*"));
        Assert.Equal(1, TempFolder.Scalar(backup, "SELECT COUNT(*) FROM schools"));
    }

    [Fact]
    public async Task UsageErrorsExitWithTwo()
    {
        using var folder = new TempFolder();
        Assert.Equal(2, await Run(folder, "database", "reset", "--force", "--path", folder.File("a.sqlite")));
        Assert.Equal(2, await Run(folder, "database", "init", "--mysql", "--path", folder.File("a.sqlite")));
    }

    /// <summary>
    /// Runs against the MariaDB that .ci/run starts (TEST_MYSQL_URL); where none is reachable the
    /// test ends early, unless REQUIRE_MYSQL is set, as CI does.
    /// </summary>
    [Fact]
    public async Task InitAndResetWorkOnMariaDb()
    {
        var url = Environment.GetEnvironmentVariable("TEST_MYSQL_URL") ?? "mysql://brilelin@127.0.0.1:3306/brilelin_test";
        var uri = new Uri(url);
        var connectionString = $"Server={uri.Host};Port={uri.Port};User ID={uri.UserInfo.Split(':')[0]};Database={uri.AbsolutePath.Trim('/')};Pooling=False";
        try
        {
            await using var probe = new MySqlConnection(connectionString);
            await probe.OpenAsync();
        }
        catch (MySqlException) when (Environment.GetEnvironmentVariable("REQUIRE_MYSQL") is null)
        {
            return;
        }

        using var folder = new TempFolder();
        Environment.SetEnvironmentVariable("DATABASE_URL", url);
        try
        {
            Assert.Equal(0, await Run(folder, "database", "init", "--mysql"));
            Assert.Equal(0, await Run(folder, "database", "init", "--mysql"));
            await using (var connection = new MySqlConnection(connectionString))
            {
                await connection.OpenAsync();
                await using var insert = new MySqlCommand("INSERT INTO schools (id, name, code) VALUES ('school_x', 'X', 'X1')", connection);
                await insert.ExecuteNonQueryAsync();
            }
            Assert.Equal(1, await Run(folder, "database", "reset", "--mysql", "--confirm-target", uri.AbsolutePath.Trim('/')));
            Assert.Equal(0, await Run(folder, "database", "reset", "--mysql", "--confirm-target", uri.AbsolutePath.Trim('/'), "--force"));
            await using (var connection = new MySqlConnection(connectionString))
            {
                await connection.OpenAsync();
                await using var count = new MySqlCommand("SELECT (SELECT COUNT(*) FROM schools) * 100 + (SELECT COUNT(*) FROM users) * 10 + (SELECT COUNT(*) FROM admission_number_rules)", connection);
                Assert.Equal(14L, Convert.ToInt64(await count.ExecuteScalarAsync()));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("DATABASE_URL", null);
        }
    }
}
