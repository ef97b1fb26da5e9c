using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Data;
using Brilelin.Tools;
using MySqlConnector;

namespace Backend.Tests;

/// <summary>
/// There is no shared fixture here. Each test makes its own TempFolder and runs the tool
/// in-process.
/// </summary>
public class DatabaseCommandTests
{
    /// <summary>
    /// --root points the tool at the temp folder, which is where reset leaves its backup file.
    /// </summary>
    private static Task<int> Run(TempFolder folder, params string[] args) => Program.Main([.. args, "--root", folder.Path]);

    [Fact]
    public async Task InitCreatesTheBaseStateOnceOnSqlite()
    {
        using var folder = new TempFolder();
        var path = folder.File("exam.sqlite");
        Assert.Equal(0, await Run(folder, "database", "init", "--path", path));
        // A second init exits 0 and adds nothing, as the counts below show.
        Assert.Equal(0, await Run(folder, "database", "init", "--path", path));
        // This must follow the schema version that init writes.
        Assert.Equal(20, TempFolder.Scalar(path, "SELECT schema_version FROM schema_metadata WHERE id = 1"));
        // The base admin starts out flagged to change its password.
        Assert.Equal(1, TempFolder.Scalar(path, "SELECT COUNT(*) FROM users WHERE id = 'usr_admin' AND role = 'admin' AND must_change_password = 1"));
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

        // Without --confirm-target, reset exits 1. The dry run exits 0, and the school survives
        // both.
        Assert.Equal(1, await Run(folder, "database", "reset", "--path", path));
        Assert.Equal(0, await Run(folder, "database", "reset", "--path", path, "--dry-run"));
        Assert.Equal(1, TempFolder.Scalar(path, "SELECT COUNT(*) FROM schools"));

        Assert.Equal(0, await Run(folder, "database", "reset", "--path", path, "--confirm-target", path));
        Assert.Equal(0, TempFolder.Scalar(path, "SELECT COUNT(*) FROM schools"));
        // Only the base admin user remains after the reset.
        Assert.Equal(1, TempFolder.Scalar(path, "SELECT COUNT(*) FROM users"));
        // The backup lands in --root and still holds the school added before the reset.
        var backup = Assert.Single(Directory.GetFiles(folder.Path, "exam.sqlite.backup-*"));
        Assert.Equal(1, TempFolder.Scalar(backup, "SELECT COUNT(*) FROM schools"));
    }

    [Fact]
    public async Task SeedLoadsTheDemoDataOnSqlite()
    {
        using var folder = new TempFolder();
        var path = folder.File("exam.sqlite");
        Assert.Equal(0, await Run(folder, "database", "seed", "--path", path, "--confirm-target", path));
        // The seed writes 9 results per candidate: 1200 × 9 = 10800.
        Assert.Equal(1200, TempFolder.Scalar(path, "SELECT COUNT(*) FROM candidate_profiles"));
        Assert.Equal(10800, TempFolder.Scalar(path, "SELECT COUNT(*) FROM results"));
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // The ORDER BY fixes the row order, and both seeded hashes must verify against 12345678.
        command.CommandText = "SELECT password_hash FROM users WHERE username IN ('admin', '2026-HZ01-M-0001') ORDER BY username";
        using var reader = command.ExecuteReader();
        var passwords = new Brilelin.Infrastructure.Authentication.PasswordCompatibilityService();
        for (var rows = 0; rows < 2; rows++)
        {
            Assert.True(reader.Read());
            Assert.True(passwords.Verify("12345678", reader.GetString(0)));
        }
    }

    [Fact]
    public async Task AUsageErrorExitsWithTwo()
    {
        using var folder = new TempFolder();
        // Passing --mysql together with --path is a usage error, which exits with 2, not 1.
        Assert.Equal(2, await Run(folder, "database", "init", "--mysql", "--path", folder.File("a.sqlite")));
    }

    /// <summary>
    /// Runs against the MariaDB that .ci/run starts (TEST_MYSQL_URL); where none is reachable the
    /// test ends early, unless REQUIRE_MYSQL is set, as CI does.
    /// </summary>
    [Fact]
    public async Task InitResetAndSeedWorkOnMariaDb()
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
        // Under --mysql the tool takes its target from DATABASE_URL. The variable is cleared in
        // finally.
        Environment.SetEnvironmentVariable("DATABASE_URL", url);
        try
        {
            Assert.Equal(0, await Run(folder, "database", "init", "--mysql"));
            Assert.Equal(0, await Run(folder, "database", "init", "--mysql"));
            // The first --force reset starts from the base state whatever earlier runs left
            // behind.
            Assert.Equal(0, await Run(folder, "database", "reset", "--mysql", "--confirm-target", uri.AbsolutePath.Trim('/'), "--force"));
            await using (var connection = new MySqlConnection(connectionString))
            {
                await connection.OpenAsync();
                await using var insert = new MySqlCommand("INSERT INTO schools (id, name, code) VALUES ('school_x', 'X', 'X1')", connection);
                await insert.ExecuteNonQueryAsync();
            }
            // Once a school exists, reset and seed without --force both exit 1.
            Assert.Equal(1, await Run(folder, "database", "reset", "--mysql", "--confirm-target", uri.AbsolutePath.Trim('/')));
            Assert.Equal(1, await Run(folder, "database", "seed", "--mysql", "--confirm-target", uri.AbsolutePath.Trim('/')));
            Assert.Equal(0, await Run(folder, "database", "reset", "--mysql", "--confirm-target", uri.AbsolutePath.Trim('/'), "--force"));
            await using (var connection = new MySqlConnection(connectionString))
            {
                await connection.OpenAsync();
                // The counts are packed as schools × 100 + users × 10 + rules. 14 means 0 schools,
                // 1 user and 4 rules.
                await using var count = new MySqlCommand("SELECT (SELECT COUNT(*) FROM schools) * 100 + (SELECT COUNT(*) FROM users) * 10 + (SELECT COUNT(*) FROM admission_number_rules)", connection);
                Assert.Equal(14L, Convert.ToInt64(await count.ExecuteScalarAsync()));
            }
            // Seed needs no --force over an empty database, nor over the demo data it loaded.
            Assert.Equal(0, await Run(folder, "database", "seed", "--mysql", "--confirm-target", uri.AbsolutePath.Trim('/')));
            Assert.Equal(0, await Run(folder, "database", "seed", "--mysql", "--confirm-target", uri.AbsolutePath.Trim('/')));
            await using (var connection = new MySqlConnection(connectionString))
            {
                await connection.OpenAsync();
                await using var count = new MySqlCommand("SELECT (SELECT COUNT(*) FROM candidate_profiles) + (SELECT COUNT(*) FROM results)", connection);
                // This is 1200 profiles plus 10800 results.
                Assert.Equal(12000L, Convert.ToInt64(await count.ExecuteScalarAsync()));
            }

            // The services on MariaDB: a school, then its admin, who signs in.
            var backend = new BackendFixture(DatabaseOptions.CreateMySql(connectionString));
            await backend.InitializeAsync();
            try
            {
                var super = await backend.LoginAsync("admin");
                var school = await backend.Call<IAdminOrganizationService, AdminEndpointResult>(service => service.CreateSchoolAsync(super, new JsonObject { ["name"] = "MariaDB 学校", ["code"] = "MD01" }, CancellationToken.None));
                Assert.Equal(201, school.StatusCode);
                var admin = await backend.Call<IAdminOrganizationService, AdminEndpointResult>(service => service.CreateAdminAsync(super, new JsonObject
                {
                    ["username"] = "md01admin", ["displayName"] = "校管理员", ["password"] = "long-enough", ["adminLevel"] = "school", ["schoolId"] = school.Body["school"]!["id"]!.DeepClone()
                }, CancellationToken.None));
                Assert.Equal(201, admin.StatusCode);
                await backend.LoginAsync("md01admin", "long-enough");
            }
            finally
            {
                // This runs in finally, so the provider is released even when an assert fails.
                await backend.DisposeAsync();
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("DATABASE_URL", null);
        }
    }
}
