using System.Data.Common;

namespace Brilelin.Infrastructure.Data;

/// <summary>
/// 打开业务数据库连接（SQLite 或 MySQL）；调用方负责释放连接。
/// </summary>
public interface IRelationalConnectionFactory
{
    ValueTask<DbConnection> OpenAsync(CancellationToken cancellationToken);
}
