using BRILELIN.Infrastructure;
using System.Collections.Generic;

namespace BRILELIN.Application.Conversion
{
    /// <summary>
    /// Record-to-entity conversion helpers.
    /// </summary>
    public class DataObjectToEntity
    {
        /// <summary>
        /// Copies the data object's values into the given entity (by property name) and returns it.
        /// </summary>
        public static IAggregateRoot ConvertDataObjectToEntity(object dataObj, IAggregateRoot entity)
        {
            PropertyCopier.Copy(dataObj, entity);
            return entity;
        }

        /// <summary>
        /// One new entity of the given entity's type for each data object, in order.
        /// </summary>
        public static List<IAggregateRoot> ConvertDataObjectToEntityList(List<object> dataObjList, IAggregateRoot entity)
        {
            var list = new List<IAggregateRoot>();
            foreach (var dataObj in dataObjList)
            {
                list.Add(ConvertDataObjectToEntity(dataObj, (IAggregateRoot)System.Activator.CreateInstance(entity.GetType())));
            }
            return list;
        }
    }
}
