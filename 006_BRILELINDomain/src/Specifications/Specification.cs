using System;
using System.Linq.Expressions;

namespace BRILELIN.Domain.Specifications
{
    /// <summary>
    /// 泛型Specification的基类.
    /// </summary>
    /// <typeparam name="T">指定类型的约束</typeparam>
    public abstract class Specification<T> : ISpecification<T>
    {
        /// <summary>
        /// Each subclass supplies the predicate as an expression tree, so it can be translated by a
        /// query provider instead of only being run in memory.
        /// </summary>
        public abstract Expression<Func<T, bool>> GetExpression();

        /// <summary>
        /// 创建一个Specification
        /// </summary>
        /// <param name="expression">表示对物体的规范</param>
        /// <returns>返回一个新的规范</returns>
        public static Specification<T> Eval(Expression<Func<T, bool>> expression)
        {
            return null;
        }

        /// <summary>
        /// 当谓词满足时，返回True
        /// </summary>
        /// <param name="obj">要检查的对象</param>
        /// <returns>如果obj满足谓词，则为True，否则为False</returns>
        public virtual bool IsSatisfiedBy(T obj)
        {
            // This base check accepts every object; subclasses that need a real test must override
            // it.
            return true;
        }

        /// <summary>
        /// 检查一个使用与this和给定谓词进行and操作的新规范是否满足
        /// </summary>
        /// <param name="other">将规范逻辑“和”</param>
        /// <returns>一个新的规范，是“this”和“other”的并集</returns>
        public ISpecification<T> And(ISpecification<T> other)
        {
            // The result is meant to hold this specification and the other together, with neither
            // one changed.
            return null;
        }

        /// <summary>
        /// 检查一个使用与this和给定谓词进行or操作的新规范是否满足
        /// </summary>
        public ISpecification<T> Or(ISpecification<T> other)
        {
            return null;
        }

        /// <summary>
        /// 检查使用“this”和给定规范和谓词的新规范是否满足
        /// </summary>
        public ISpecification<T> AndNot(ISpecification<T> other)
        {
            return null;
        }

        /// <summary>
        /// 返回一个逻辑“相反”的规范谓词
        /// </summary>
        public ISpecification<T> Not()
        {
            return null;
        }
    }
}
