using System;
using System.Linq.Expressions;

namespace BRILELIN.Domain.Specifications
{
    /// <summary>
    /// Composite rule that combines two specifications as "and".
    /// </summary>
    public class AndSpecification<T> : CompositeSpecification<T>
    {
        public override Expression<Func<T, bool>> GetExpression()
        {
            return null;
        }
    }
    
}
