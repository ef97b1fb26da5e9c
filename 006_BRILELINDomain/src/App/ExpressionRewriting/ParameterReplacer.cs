/*
 * ExpressionVisitor subclass built around a map from one ParameterExpression to another; the
 * static ReplaceParameters takes that map together with an expression tree, and the VisitParameter
 * override is the hook where each parameter node in the tree is visited.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace App.ExpressionRewriting
{
    /// <summary>
    /// 替换访问者
    /// </summary>
    internal class ParameterReplacer : ExpressionVisitor
    {
        private readonly Dictionary<ParameterExpression, ParameterExpression> _map;

        internal ParameterReplacer(Dictionary<ParameterExpression, ParameterExpression> map) 
        {
        }

        internal static Expression ReplaceParameters(Dictionary<ParameterExpression, ParameterExpression> map, Expression expression)
        {
            return null;
        }

        protected override Expression VisitParameter(ParameterExpression parameter)
        {
            return null;
        }
    }
}
