/*
 * Holds one ISpecification<T> in _Specification and overrides GetExpression; the class is not
 * sealed, and IsSatisfiedBy and the And, Or and Not combinators come unchanged from
 * Specification<T>.
 */
using System;
using System.Linq.Expressions;

namespace BRILELIN.Domain.Specifications
{
    /// <summary>
    /// 常规Not规范
    /// </summary>
    public class NotSpecification<T>:Specification<T>
    {
        /// <summary>
        /// 原始的Specification
        /// </summary>
        private ISpecification<T> _Specification;

        /// <summary>
        /// 构造函数
        /// </summary>
        public NotSpecification(ISpecification<T> specification)
        {

        }

        public override Expression<Func<T, bool>> GetExpression()
        {
            return null;
        }
    }
}
