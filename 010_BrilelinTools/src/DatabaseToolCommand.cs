/*
 * Turns command-line arguments into an immutable record describing one database maintenance run.
 * Parse checks the "database" verb, maps the second argument to a maintenance mode, then walks the
 * remaining options, using SetClient to reject conflicting client flags and NextValue to consume
 * option values. Invalid input throws DatabaseToolUsageException, while a help request returns a
 * record with ShowHelp set and other fields defaulted.
 */
using Brilelin.Infrastructure.Data;

namespace Brilelin.Tools;

internal sealed record DatabaseToolCommand(
    DatabaseMaintenanceMode Mode,
    string? Client,
    string? SqlitePath,
    string? ConfirmedTarget,
    string? ApplicationRoot,
    bool Force,
    bool DryRun,
    bool ShowHelp)
{
    public const string Usage = "用法：\n  dotnet Brilelin.Tools.dll database init  [--sqlite|--mysql] [--path <sqlite文件>] [--dry-run]\n  dotnet Brilelin.Tools.dll database reset [--sqlite|--mysql] [--path <sqlite文件>] [--confirm-target <目标>] [--force] [--dry-run]\n  dotnet Brilelin.Tools.dll database seed  [--sqlite|--mysql] [--path <sqlite文件>] [--confirm-target <目标>] [--force] [--dry-run]\n\n说明：\n  init   非破坏性建表和基础配置初始化。\n  reset  重建为空业务库；SQLite 自动备份原文件。\n  seed   导入内置的 1200 名考生演示数据；SQLite 自动备份原文件。\n\n  --confirm-target 对 SQLite 填写最终数据库路径，对 MySQL 填写数据库名。\n  --force          仅在确认 MySQL 中已有非演示业务数据可覆盖时使用。\n  --root           指定 .env 和相对 SQLite 路径的应用根目录。";

    public static DatabaseToolCommand Parse(string[] args)
    {
        // Help is checked before any validation, so "-h" anywhere, even after an invalid verb,
        // yields help rather than an error, and so does an empty argument list.
        if (args.Length == 0 || args.Any(static item => item is "-h" or "--help"))
            return new DatabaseToolCommand(default, null, null, null, null, false, false, true);
        if (args.Length < 2 || !args[0].Equals("database", StringComparison.OrdinalIgnoreCase))
            throw new DatabaseToolUsageException("第一个参数必须是 database。");

        // The subcommand match ignores case, but options below must match exactly, so "--SQLite"
        // is rejected as unrecognised.
        var command = args[1].ToLowerInvariant() switch
        {
            "init" => DatabaseMaintenanceMode.Init,
            "reset" => DatabaseMaintenanceMode.Reset,
            "seed" => DatabaseMaintenanceMode.Seed,
            _ => throw new DatabaseToolUsageException("不支持的 database 命令：" + args[1])
        };
        string? client = null;
        string? path = null;
        string? target = null;
        string? root = null;
        var force = false;
        var dryRun = false;

        // Options start after the verb and subcommand; a repeated value option overwrites the
        // earlier one, e.g. "--path a --path b" keeps "b".
        for (var index = 2; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--sqlite":
                    SetClient(ref client, "sqlite");
                    break;
                case "--mysql":
                    SetClient(ref client, "mysql");
                    break;
                case "--path":
                    path = NextValue(args, ref index, "--path");
                    break;
                case "--confirm-target":
                    target = NextValue(args, ref index, "--confirm-target");
                    break;
                case "--root":
                    // Resolved against the current working directory at parse time.
                    root = Path.GetFullPath(NextValue(args, ref index, "--root"));
                    break;
                case "--force":
                    force = true;
                    break;
                case "--dry-run":
                    dryRun = true;
                    break;
                default:
                    throw new DatabaseToolUsageException("无法识别的参数：" + args[index]);
            }
        }

        // Only Init rejects --force; --confirm-target is not checked here for any mode.
        if (command == DatabaseMaintenanceMode.Init && force)
            throw new DatabaseToolUsageException("database init 不接受 --force。");
        return new DatabaseToolCommand(command, client, path, target, root, force, dryRun, false);
    }

    private static void SetClient(ref string? current, string value)
    {
        // Repeating the same flag passes; only switching to the other client fails.
        if (current is not null && current != value)
            throw new DatabaseToolUsageException("--sqlite 和 --mysql 不能同时使用。");
        current = value;
    }

    private static string NextValue(string[] args, ref int index, string option)
    {
        // Advances the caller's index past the value so the loop skips it; a following token
        // starting with "--" counts as missing, so "--path --dry-run" fails instead of using
        // "--dry-run" as the path.
        if (++index >= args.Length || args[index].StartsWith("--", StringComparison.Ordinal))
            throw new DatabaseToolUsageException(option + " 缺少参数值。");
        return args[index];
    }
}
