using AutoMapper;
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
        /// Always returns null, whatever the input; the entity argument is not read.
        /// </summary>
        public static IAggregateRoot ConvertDataObjectToEntity(object dataObj, IAggregateRoot entity)
        {
            return null;
        }

        /// <summary>
        /// Always returns null rather than an empty list, even for an empty input.
        /// </summary>
        public static List<IAggregateRoot> ConvertDataObjectToEntityList(List<object> dataObjList, IAggregateRoot entity)
        {
            return null;
        }
    }
}
