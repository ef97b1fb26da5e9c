using System;
using System.Linq.Expressions;

namespace BRILELIN.Domain.Specifications
{
    /// <summary>
    /// 规约：以表达式描述的查询条件。
    /// </summary>
    public interface ISpecification<T>
    {
        /// <summary>
        /// The expression tree can be translated by a query provider. IsSatisfiedBy tests one
        /// object in memory.
        /// </summary>
        Expression<Func<T, bool>> GetExpression();
        bool IsSatisfiedBy(T obj);
        ISpecification<T> And(ISpecification<T> other);
        ISpecification<T> Or(ISpecification<T> other);
        ISpecification<T> AndNot(ISpecification<T> other);
        ISpecification<T> Not();
    }

    /// <summary>
    /// 由左右两个规约组合而成的规约。
    /// </summary>
    public interface ICompositeSpecification<T> : ISpecification<T>
    {
        ISpecification<T> Left { get; }
        ISpecification<T> Right { get; }
    }
}
