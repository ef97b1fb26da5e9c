namespace BRILELIN.Infrastructure
{
    /// <summary>
    /// 工作单元：提交或回滚已登记的变更。
    /// </summary>
    public interface IUnitOfWork
    {
        void Commit();
        void Rollback();
    }
}
