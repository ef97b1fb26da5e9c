/*
 * Builds an and composite from a left and a right specification by passing both, in that order, to
 * the composite base; GetExpression returns null.
 */
using System;
using System.Linq.Expressions;

namespace BRILELIN.Domain.Specifications
{
    public class AndSpecification<T> : CompositeSpecification<T>
    {
        public AndSpecification(ISpecification<T> left, ISpecification<T> right) : base(left, right)
        {
        }

        public override Expression<Func<T, bool>> GetExpression()
        {
            return null;
        }
    }
    
}
