using Brilelin.Infrastructure.Data;
using Brilelin.Tools;

namespace Backend.Tests;

public class DatabaseToolCommandTests
{
    [Theory]
    [InlineData("第一个参数必须是 database。", "db", "init")]
    [InlineData("不支持的 database 命令：nonsense", "database", "nonsense")]
    [InlineData("无法识别的参数：--fast", "database", "init", "--fast")]
    [InlineData("--path 缺少参数值。", "database", "reset", "--path", "--dry-run")]
    [InlineData("--sqlite 和 --mysql 不能同时使用。", "database", "seed", "--sqlite", "--mysql")]
    [InlineData("database init 不接受 --force。", "database", "init", "--force")]
    public void ParseRejectsBadArguments(string message, params string[] args)
    {
        var error = Assert.Throws<DatabaseToolUsageException>(() => DatabaseToolCommand.Parse(args));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void ParseReadsTheOptions()
    {
        var command = DatabaseToolCommand.Parse(["database", "reset", "--mysql", "--confirm-target", "exam", "--force", "--dry-run"]);
        Assert.Equal(new DatabaseToolCommand(DatabaseMaintenanceMode.Reset, "mysql", null, "exam", null, true, true, false), command);
    }
}
