/*
 * Declares a generic CompositeSpecification<T> subtype; its GetExpression override builds no
 * expression tree and hands callers null as the Expression<Func<T, bool>> value.
 */
using System.Linq.Expressions;

namespace BRILELIN.Domain.Specifications
{
    /// <summary>
    /// OR Specification
    /// </summary>
    public class OrSpecification<T> : CompositeSpecification<T>
    {
        public override System.Linq.Expressions.Expression<System.Func<T, bool>> GetExpression()
        {
            return null;
        }
    }
}
