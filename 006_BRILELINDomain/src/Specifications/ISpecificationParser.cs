using System.Linq.Expressions;


namespace BRILELIN.Domain.Specifications
{
    /// <typeparam name="TCriteria">The type of the criteria, such as Sql string.</typeparam>
    public interface ISpecificationParser<TCriteria>
    {
        /// <summary>
        /// Turns a composed query rule into criteria of type TCriteria.
        /// </summary>
        TCriteria Parse<T>(ISpecification<T> specification);
    }
}
