/*
 * Defines a generic specification over T that derives from CompositeSpecification<T> and overrides
 * GetExpression, whose result type is Expression<Func<T, bool>>.
 */
using BRILELIN.Infrastructure.Specifications;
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
