using System;
using System.Linq.Expressions;

namespace BRILELIN.Domain.Specifications
{
    /// <summary>
    /// Composite rule that combines two specifications as "or".
    /// </summary>
    public class OrSpecification<T> : CompositeSpecification<T>
    {
        public override Expression<Func<T, bool>> GetExpression()
        {
            return null;
        }
    }
    
}
