/*
 * Sealed Specification<T> subclass that overrides only GetExpression, so IsSatisfiedBy and the
 * combinators come from the base class.
 */
using System;
using System.Linq.Expressions;

namespace BRILELIN.Domain.Specifications
{
    /// <summary>
    /// 永远不会满足的谓词
    /// </summary>
    public sealed class NoneSpecification<T>:Specification<T>
    {
        public override Expression<Func<T, bool>> GetExpression()
        {
            return null;
        }
    }
}
