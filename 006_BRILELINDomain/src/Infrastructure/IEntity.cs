namespace BRILELIN.Infrastructure
{
    /// <summary>
    /// 实体标记接口。
    /// </summary>
    public interface IEntity
    {
    }
}
