/*
 * Declares a generic CompositeSpecification<T> subtype whose GetExpression override returns null
 * as its predicate expression over T.
 */
using System;
using System.Linq.Expressions;

namespace BRILELIN.Domain.Specifications
{
    public class AndNotSpecification<T> : CompositeSpecification<T>
    {
        public override System.Linq.Expressions.Expression<Func<T, bool>> GetExpression()
        {
            return null;
        }
    }
}
