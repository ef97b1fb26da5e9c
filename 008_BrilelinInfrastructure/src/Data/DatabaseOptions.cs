/*
 * Selects a SQLite file or a MySQL server and opens connections to it. FromEnvironment picks the
 * client from DATABASE_CLIENT, defaulting to mysql in production and sqlite otherwise. It then
 * either resolves a SQLite path against the application root or builds a MySQL connection string
 * from DATABASE_URL or the separate MYSQL_* variables. Variables are read when the factory runs,
 * so they must already be set. RelationalConnectionFactory reads the finished options on each
 * OpenAsync and returns an opened connection that the caller owns and disposes.
 */
using System.Data.Common;
using MySqlConnector;

namespace Brilelin.Infrastructure.Data;

/// <summary>
/// 业务数据库配置；SQLite 与 MySQL 只能选择一个，应用层不看到具体驱动。
/// </summary>
public sealed class DatabaseOptions
{
    /// <summary>
    /// Every factory sets exactly one of sqlitePath and mysqlConnectionString, matching client.
    /// </summary>
    private DatabaseOptions(string client, string? sqlitePath, string? mysqlConnectionString)
    {
        Client = client;
        SqlitePath = sqlitePath;
        MySqlConnectionString = mysqlConnectionString;
    }

    public string Client { get; }
    public string? SqlitePath { get; }
    public string? MySqlConnectionString { get; }
    /// <summary>
    /// For MySQL this parses the connection string again on each read, through MySqlDatabaseName.
    /// </summary>
    public string TargetDescription => Client == "sqlite" ? SqlitePath ?? "SQLite" : $"MySQL database {MySqlDatabaseName}";
    public string? MySqlDatabaseName => Client == "mysql" && !string.IsNullOrEmpty(MySqlConnectionString)
        ? new MySqlConnectionStringBuilder(MySqlConnectionString).Database
        : null;

    internal static DatabaseOptions CreateSqliteForTests(string path) => new("sqlite", Path.GetFullPath(path), null);
    /// <summary>
    /// Both SQLite factories make the path absolute against the current working directory, not the
    /// application root.
    /// </summary>
    public static DatabaseOptions CreateSqlite(string path) => new("sqlite", Path.GetFullPath(path), null);
    public static DatabaseOptions CreateMySqlFromEnvironment() => new("mysql", null, BuildMySqlConnectionString());
    /// <summary>
    /// The caller's string only goes through the builder, so the utf8mb4, timeout and pool defaults
    /// from CreateMySqlBuilder are not added.
    /// </summary>
    public static DatabaseOptions CreateMySql(string connectionString) => new("mysql", null, new MySqlConnectionStringBuilder(connectionString).ConnectionString);

    public static DatabaseOptions FromEnvironment(string applicationRoot, bool production)
    {
        // Trimmed and lowercased, so " MySQL " selects mysql; any other value throws.
        var client = (Environment.GetEnvironmentVariable("DATABASE_CLIENT") ?? (production ? "mysql" : "sqlite")).Trim().ToLowerInvariant();
        return client switch
        {
            "sqlite" => new DatabaseOptions(client, ResolveSqlitePath(applicationRoot), null),
            "mysql" => new DatabaseOptions(client, null, BuildMySqlConnectionString()),
            _ => throw new InvalidOperationException($"不支持的数据库类型：{client}")
        };
    }

    private static string ResolveSqlitePath(string applicationRoot)
    {
        var configuredPath = Environment.GetEnvironmentVariable("SQLITE_PATH");
        var sqlitePath = string.IsNullOrWhiteSpace(configuredPath) ? Path.Combine("data", "exam.sqlite") : configuredPath;
        // A relative path joins the root: root /app with the default gives /app/data/exam.sqlite;
        // rooted paths are kept.
        return Path.GetFullPath(Path.IsPathRooted(sqlitePath) ? sqlitePath : Path.Combine(applicationRoot, sqlitePath));
    }

    private static string BuildMySqlConnectionString()
    {
        var databaseUrl = Environment.GetEnvironmentVariable("DATABASE_URL");
        // A non-blank DATABASE_URL wins, and the MYSQL_* variables are then ignored.
        if (!string.IsNullOrWhiteSpace(databaseUrl))
        {
            return BuildFromUrl(databaseUrl);
        }

        var server = Environment.GetEnvironmentVariable("MYSQL_HOST");
        var user = Environment.GetEnvironmentVariable("MYSQL_USER");
        var database = Environment.GetEnvironmentVariable("MYSQL_DATABASE");
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(database))
        {
            throw new InvalidOperationException("MySQL 配置不完整：请设置 DATABASE_URL，或 MYSQL_HOST、MYSQL_USER、MYSQL_DATABASE");
        }

        var builder = CreateMySqlBuilder();
        builder.Server = server;
        // A missing or unparsable MYSQL_PORT falls back to 3306, and a missing password becomes
        // empty.
        builder.Port = uint.TryParse(Environment.GetEnvironmentVariable("MYSQL_PORT"), out var port) ? port : 3306;
        builder.UserID = user;
        builder.Password = Environment.GetEnvironmentVariable("MYSQL_PASSWORD") ?? string.Empty;
        builder.Database = database;
        return builder.ConnectionString;
    }

    private static string BuildFromUrl(string connectionUrl)
    {
        if (!Uri.TryCreate(connectionUrl, UriKind.Absolute, out var uri) || !uri.Scheme.Equals("mysql", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("DATABASE_URL 必须是有效的 mysql:// 地址");
        }

        var userInfo = uri.UserInfo.Split(':', 2);
        var builder = CreateMySqlBuilder();
        builder.Server = uri.Host;
        // With no port in the URL, IsDefaultPort is true and 3306 is used.
        builder.Port = uri.IsDefaultPort ? 3306U : checked((uint)uri.Port);
        builder.UserID = Uri.UnescapeDataString(userInfo[0]);
        builder.Password = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : string.Empty;
        // "/exam/" becomes "exam"; a URL with no path gives an empty database name.
        builder.Database = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
        return builder.ConnectionString;
    }

    /// <summary>
    /// Shared MySQL defaults; a missing or unparsable MYSQL_CONNECTION_LIMIT gives a pool of 10.
    /// </summary>
    private static MySqlConnectionStringBuilder CreateMySqlBuilder() => new()
    {
        CharacterSet = "utf8mb4",
        ConnectionTimeout = 10,
        DefaultCommandTimeout = 30,
        Pooling = true,
        MaximumPoolSize = uint.TryParse(Environment.GetEnvironmentVariable("MYSQL_CONNECTION_LIMIT"), out var limit) ? limit : 10,
        ConnectionReset = true
    };
}

public sealed class RelationalConnectionFactory : IRelationalConnectionFactory
{
    private readonly DatabaseOptions _options;
    public RelationalConnectionFactory(DatabaseOptions options) => _options = options;

    public async ValueTask<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // Creates the parent folder first so ReadWriteCreate can create the file; nothing happens
        // if the folder exists.
        if (_options.Client == "sqlite" && _options.SqlitePath is { } sqlitePath)
        {
            var parent = Path.GetDirectoryName(sqlitePath) ?? throw new InvalidOperationException("SQLite 数据库路径无效");
            Directory.CreateDirectory(parent);
        }

        // SQLite pooling is off and foreign keys are switched on for each connection;
        // DefaultTimeout is the command timeout in seconds.
        global::System.Data.Common.DbConnection connection = _options.Client switch
        {
            "sqlite" => new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = _options.SqlitePath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
            Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Private,
            ForeignKeys = true,
            DefaultTimeout = 5,
            Pooling = false
        }.ConnectionString),
            "mysql" => new MySqlConnector.MySqlConnection(_options.MySqlConnectionString!),
            _ => throw new InvalidOperationException($"不支持的数据库类型：{_options.Client}")
        };
        // If opening fails, the connection is disposed before the original exception is rethrown,
        // so a failed open does not leak it.
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }
}
