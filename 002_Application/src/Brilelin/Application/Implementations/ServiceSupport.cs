using System.Collections.Generic;
using System.Linq;
using BRILELIN.Application.Conversion;
using BRILELIN.Domain.Repositories;
using BRILELIN.Infrastructure;

namespace BRILELIN.Application.Implementations
{
    /// <summary>
    /// Shared by the service implementations: the unit of work they run on and entity/data-object
    /// conversion.
    /// </summary>
    internal static class ServiceSupport
    {
        public static IRepositoryContextManager NewContextManager()
        {
            return new RepositoryContextManager { Context = new SqlRepositoryContext() };
        }

        public static TDataObject ToDataObject<TDataObject>(IAggregateRoot entity) where TDataObject : new()
        {
            return entity == null ? default(TDataObject) : (TDataObject)EntityToDataObject.ConvertEntityToDataObject(entity, new TDataObject());
        }

        public static List<TDataObject> ToDataObjects<TDataObject>(IEnumerable<IAggregateRoot> entities) where TDataObject : new()
        {
            return (entities ?? Enumerable.Empty<IAggregateRoot>()).Select(ToDataObject<TDataObject>).ToList();
        }

        public static TEntity ToEntity<TEntity>(object dataObject) where TEntity : class, IAggregateRoot, new()
        {
            return (TEntity)DataObjectToEntity.ConvertDataObjectToEntity(dataObject, new TEntity());
        }
    }
}
