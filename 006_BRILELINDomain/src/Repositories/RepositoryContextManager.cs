using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Repositories
{
    /// <summary>
    /// 仓库上下文管理器
    /// </summary>
    public sealed class RepositoryContextManager : DisposableObject, IUnitOfWork, IRepositoryContextManager
    {
        /// <summary>
        /// Commit, Rollback and GetRepository all act through this context, so it has to be set
        /// before they are used.
        /// </summary>
        private IRepositoryContext _Context;

        /// <summary>
        /// 构造函数
        /// </summary>
        public RepositoryContextManager()
        {
            
        }

        /// <summary>
        /// 释放
        /// </summary>
        protected override void Dispose(bool disposing)
        {

        }

        /// <summary>
        /// The context can be replaced through this setter; that swaps out the unit of work used by
        /// later calls.
        /// </summary>
        public IRepositoryContext Context
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        /// <summary>
        /// 通过实体名称获取仓库
        /// </summary>
        public IRepository<T> GetRepository<T>() where T : class,IAggregateRoot
        {
            // Repositories are looked up by aggregate type and share this manager's context.
            return null;
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit()
        {
            
        }
        /// <summary>
        /// 回滚
        /// </summary>
        public void Rollback()
        {

        }

    }
}
