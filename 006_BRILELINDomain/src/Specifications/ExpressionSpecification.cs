/*
 * Wraps a caller-supplied predicate expression as a specification and returns it unchanged from
 * GetExpression.
 */
using System;
using System.Linq.Expressions;
using BRILELIN.Domain.Specifications;


namespace Specifications
{
    //单符合规格
    internal sealed class ExpressionSpecification<T> : Specification<T>
    {
        Expression<Func<T, bool>> expression;
        /// <summary>
        /// The argument is stored without a null check, so a null here makes GetExpression return
        /// null.
        /// </summary>
        public ExpressionSpecification(Expression<Func<T, bool>> f)
        {
            expression = f;
        }
        public override Expression<Func<T, bool>> GetExpression()
        {//返回最终Lambda表达式
            return expression;
        }

    }
}
