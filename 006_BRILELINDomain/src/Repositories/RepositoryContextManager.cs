/*
 * Unit of work over a single IRepositoryContext supplied through the Context property. That
 * property must be set before GetRepository, Commit or Rollback is called, because those methods
 * pass the context on or call it directly. GetRepository finds a repository class by reflection
 * and builds it around that context, and disposing the manager disposes the context.
 */
using System;
using System.Linq;
using System.Reflection;
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Repositories
{
    /// <summary>
    /// 仓库上下文管理器
    /// </summary>
    public sealed class RepositoryContextManager : DisposableObject, IUnitOfWork, IRepositoryContextManager
    {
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
            if (disposing && _Context != null)
            {
                _Context.Dispose();
            }
        }

        public IRepositoryContext Context
        {
            get
            {
                return _Context;
            }
            set
            {
                _Context = value;
            }
        }

        /// <summary>
        /// 通过实体名称获取仓库
        /// </summary>
        public IRepository<T> GetRepository<T>() where T : class,IAggregateRoot
        {
            var repositoryType = FindRepositoryType(typeof(T));
            // Returns null when no matching class exists; otherwise the class needs a constructor
            // that accepts the context as its only argument, or Activator.CreateInstance throws.
            return repositoryType == null ? null : (IRepository<T>)Activator.CreateInstance(repositoryType, _Context);
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit()
        {
            _Context.Commit();
        }
        /// <summary>
        /// 回滚
        /// </summary>
        public void Rollback()
        {
            _Context.Rollback();
        }

        /// <summary>
        /// 在仓储程序集 BRILELIN.Domain.Repositories 中查找实现 IRepository&lt;T&gt; 的具体类。
        /// </summary>
        private static Type FindRepositoryType(Type aggregateType)
        {
            var wanted = typeof(IRepository<>).MakeGenericType(aggregateType);
            // Loads the assembly by name and scans all of its types on every call, returning the
            // first concrete class assignable to IRepository<T>, or null when there is none.
            return Assembly.Load("BRILELIN.Domain.Repositories").GetTypes()
                .FirstOrDefault(type => type.IsClass && !type.IsAbstract && wanted.IsAssignableFrom(type));
        }

    }
}
