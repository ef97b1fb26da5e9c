/*
 * Specification that accepts every candidate.
 */
using System;
using System.Linq.Expressions;
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Specifications
{
    /// <summary>
    /// 表示任何满足条件的对象
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class AnySpecification<T> : Specification<T>
    {
        /// <summary>
        /// 获取判断条件
        /// </summary>
        /// <returns></returns>
        public override Expression<Func<T, bool>> GetExpression()
        {
            // The predicate ignores its argument and returns true, so applying it filters nothing
            // out.
            return x => true;
        }
    }
}
