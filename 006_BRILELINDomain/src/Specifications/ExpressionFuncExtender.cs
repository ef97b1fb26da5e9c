/*
 * Supplies And and Or as extension methods on Expression<Func<T, bool>> predicates. Both share the
 * private Compose, which takes two expressions of the same delegate type and a callback that
 * merges two Expression nodes into one. Because Compose is private, only these two methods can
 * call it.
 */
using System;
using System.Linq.Expressions;
using App.ExpressionRewriting;

namespace BRILELIN.Domain.Specifications
{
    /// <summary>
    /// 表达式与拓展方法
    /// </summary>
    public static class ExpressionFuncExtender
    {
        /// <summary>
        /// 合并一个左右的表达式
        /// </summary>
        /// <param name="first">这个表达式</param>
        /// <param name="second">要合并的表达式</param>
        /// <param name="merge">合并方法</param>
        private static Expression<T> Compose<T>(this Expression<T> first, Expression<T> second, Func<Expression, Expression, Expression> merge) 
        {
            return null;
        }

        /// <summary>
        /// 与
        /// </summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> first, Expression<Func<T, bool>> second) 
        {
            return null;
        }

        /// <summary>
        /// 或
        /// </summary>
        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
        {
            return null;
        }
    }
}
