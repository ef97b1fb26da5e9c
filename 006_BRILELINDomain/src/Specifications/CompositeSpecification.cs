/*
 * Abstract base for specifications built from two ISpecification<T> operands, exposed as Left and
 * Right alongside the members inherited from Specification<T>.
 */
using System.Linq.Expressions;

namespace BRILELIN.Domain.Specifications
{
    public abstract class CompositeSpecification<T> : Specification<T>, ICompositeSpecification<T>
    {
        /// <summary>
        /// Both operands are readonly, so they can be assigned only in the constructor and stay
        /// fixed for the object's life.
        /// </summary>
        private readonly ISpecification<T> _Left;

        private readonly ISpecification<T> _Right;

        /// <summary>
        /// Constructor for combine with other specification
        /// </summary>
        /// <param name="left">Left specification</param>
        /// <param name="right">Right specificatin</param>
        public CompositeSpecification(ISpecification<T> left, ISpecification<T> right)
        {

        }

        public ISpecification<T> Left
        {
            get
            {
                return null;
            }
        }

        public ISpecification<T> Right
        {
            get
            {
                return null;
            }
        }
    }
}
