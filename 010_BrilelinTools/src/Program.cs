/*
 * Command-line entry point for database maintenance. It parses the arguments, finds an application
 * root, loads the .env file there, builds SQLite or MySQL options, and then passes the mode,
 * confirmation target and flags to DatabaseMaintenanceService, printing whatever result comes
 * back. The .env file is loaded before the options are built because the client type and the
 * SQLite path can fall back to environment variables. Usage errors exit with code 2 and reprint
 * the help text, any other exception exits with 1, and success exits with 0.
 */
using Brilelin.Infrastructure.Configuration;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Tools;

internal static class Program
{
    private const string UsageText =
        "用法：\n" +
        "  dotnet Brilelin.Tools.dll database init  [--sqlite|--mysql] [--path <sqlite文件>] [--dry-run]\n" +
        "  dotnet Brilelin.Tools.dll database reset [--sqlite|--mysql] [--path <sqlite文件>] [--confirm-target <目标>] [--force] [--dry-run]\n" +
        "  dotnet Brilelin.Tools.dll database seed  [--sqlite|--mysql] [--path <sqlite文件>] [--confirm-target <目标>] [--force] [--dry-run]\n" +
        "\n" +
        "说明：\n" +
        "  init   非破坏性建表和基础配置初始化。\n" +
        "  reset  重建为空业务库；SQLite 自动备份原文件。\n" +
        "  seed   导入内置的 1200 名考生演示数据；SQLite 自动备份原文件。\n" +
        "\n" +
        "  --confirm-target 对 SQLite 填写最终数据库路径，对 MySQL 填写数据库名。\n" +
        "  --force          仅在确认 MySQL 中已有非演示业务数据可覆盖时使用。\n" +
        "  --root           指定 .env 和相对 SQLite 路径的应用根目录。";

    public static async Task<int> Main(string[] args)
    {
        try
        {
            var command = DatabaseToolCommand.Parse(args);
            if (command.ShowHelp)
            {
                Console.WriteLine(UsageText);
                return 0;
            }

            // An explicit --root wins. Otherwise the root is searched for from the working
            // directory and then from the binary's directory.
            var applicationRoot = command.ApplicationRoot ?? FindApplicationRoot();
            EnvironmentFile.Load(applicationRoot);
            var options = BuildDatabaseOptions(command, applicationRoot);
            // The check runs on the resolved client, so --force is rejected for SQLite whether the
            // client came from a flag, from DATABASE_CLIENT or from the sqlite default.
            if (command.Force && options.Client != "mysql")
            {
                throw new DatabaseToolUsageException("--force 只能用于 MySQL 测试数据库。");
            }

            // A SQLite confirmation is resolved against the same root as the database path, so a
            // relative --confirm-target can still match the absolute path that was resolved.
            var confirmedTarget = NormalizeConfirmation(command.ConfirmedTarget, options, applicationRoot);
            Console.WriteLine($"命令：database {command.Mode.ToString().ToLowerInvariant()}");
            Console.WriteLine($"目标：{options.TargetDescription}");
            if (command.DryRun)
            {
                Console.WriteLine("模式：只预检，不写入数据库");
            }

            var maintenance = new DatabaseMaintenanceService(options);
            var result = await maintenance.ExecuteAsync(
                command.Mode,
                confirmedTarget,
                command.Force,
                command.DryRun,
                CancellationToken.None);

            PrintResult(result);
            return 0;
        }
        catch (DatabaseToolUsageException exception)
        {
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine();
            Console.Error.WriteLine(UsageText);
            return 2;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("数据库工具执行失败：" + exception.Message);
            return 1;
        }
    }

    private static DatabaseOptions BuildDatabaseOptions(
        DatabaseToolCommand command,
        string applicationRoot)
    {
        // Precedence is the command-line client, then DATABASE_CLIENT trimmed and lowercased, then
        // sqlite. For example, DATABASE_CLIENT=" MySQL " becomes "mysql".
        var client = command.Client
                     ?? Environment.GetEnvironmentVariable("DATABASE_CLIENT")?.Trim().ToLowerInvariant()
                     ?? "sqlite";

        return client switch
        {
            "sqlite" => DatabaseOptions.CreateSqlite(ResolveSqlitePath(command.SqlitePath, applicationRoot)),
            "mysql" when command.SqlitePath is not null =>
                throw new DatabaseToolUsageException("--path 只能和 --sqlite 一起使用"),
            "mysql" => DatabaseOptions.CreateMySqlFromEnvironment(),
            _ => throw new DatabaseToolUsageException("不支持的数据库类型：" + client)
        };
    }

    private static string ResolveSqlitePath(string? configuredPath, string applicationRoot)
    {
        // Precedence is --path, then SQLITE_PATH, then data/exam.sqlite. A relative result is
        // joined to the root, so with root /app the default becomes /app/data/exam.sqlite.
        var path = configuredPath ??
                   Environment.GetEnvironmentVariable("SQLITE_PATH") ??
                   Path.Combine("data", "exam.sqlite");
        return Path.GetFullPath(Path.IsPathRooted(path)
            ? path
            : Path.Combine(applicationRoot, path));
    }

    private static string? NormalizeConfirmation(
        string? confirmation,
        DatabaseOptions options,
        string applicationRoot)
    {
        // Null passes through unchanged. A MySQL confirmation is a database name, so it is
        // returned as-is without any path handling.
        if (confirmation is null || options.Client != "sqlite")
        {
            return confirmation;
        }

        return Path.GetFullPath(Path.IsPathRooted(confirmation)
            ? confirmation
            : Path.Combine(applicationRoot, confirmation));
    }

    private static string FindApplicationRoot()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            // Walks up from each start directory to the filesystem root, stopping at the first
            // folder holding Brilelin.slnx or .env. The working directory is searched before the
            // binary's directory.
            for (var current = new DirectoryInfo(Path.GetFullPath(start));
                 current is not null;
                 current = current.Parent)
            {
                var solution = Path.Combine(current.FullName, "Brilelin.slnx");
                var environmentFile = Path.Combine(current.FullName, ".env");
                if (File.Exists(solution) || File.Exists(environmentFile))
                {
                    return current.FullName;
                }
            }
        }

        // This is the fallback when neither walk finds Brilelin.slnx or .env.
        return Path.GetFullPath(Directory.GetCurrentDirectory());
    }

    private static void PrintResult(DatabaseMaintenanceResult result)
    {
        // The dry-run message replaces the per-mode message, but the backup path and summary are
        // still printed if they are present.
        if (result.DryRun)
        {
            Console.WriteLine("预检完成：未修改数据库。");
        }
        else
        {
            // Any mode other than Init and Reset, including seed, gets the demo-import message.
            Console.WriteLine(result.Mode switch
            {
                DatabaseMaintenanceMode.Init => "数据库结构和基础配置初始化完成。",
                DatabaseMaintenanceMode.Reset => "数据库已重建为空业务系统。",
                _ => "演示数据导入完成。"
            });
        }

        if (result.BackupPath is not null)
        {
            Console.WriteLine("原数据库备份：" + result.BackupPath);
        }

        // Demo counts and the preset test account password are printed only when the result
        // carries a summary.
        if (result.Summary is { } summary)
        {
            Console.WriteLine(
                $"演示数据：学校 {summary.Schools}，用户 {summary.Users}，考生 {summary.Candidates}，" +
                $"报名 {summary.Registrations}，成绩 {summary.Results}，招生记录 {summary.AdmissionRecords}。");
            Console.WriteLine("预置测试账号密码：12345678");
        }
    }
}

/// <summary>
/// Raised for invalid client, flag or path combinations. Main maps it to exit code 2 and prints the
/// usage text.
/// </summary>
internal sealed class DatabaseToolUsageException(string message) : Exception(message);
