/*
 * Declares a generic CompositeSpecification<T> subtype whose GetExpression override builds no
 * predicate and returns null as its Expression<Func<T, bool>> result.
 */
using System.Linq.Expressions;

namespace BRILELIN.Domain.Specifications
{
    /// <summary>
    /// AND Specification
    /// </summary>
    public class AndSpecification<T> : CompositeSpecification<T>
    {
        public override System.Linq.Expressions.Expression<System.Func<T, bool>> GetExpression()
        {
            return null;
        }
    }
}
