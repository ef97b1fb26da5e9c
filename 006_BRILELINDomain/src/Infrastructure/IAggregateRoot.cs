namespace BRILELIN.Infrastructure
{
    /// <summary>
    /// 聚合根标记接口：仓储与工作单元只处理聚合根。
    /// </summary>
    public interface IAggregateRoot
    {
    }
}
