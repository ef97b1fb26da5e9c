using System;
using System.Collections.Generic;
using BRILELIN.Infrastructure;
using BRILELIN.Application.DataObjects;


namespace BRILELIN.Application.Conversion
{
    public class EntityToDataObject
    {
        /// <summary>
        /// Copies the entity's values into the given data object (by property name) and returns it.
        /// </summary>
        public static Object ConvertEntityToDataObject(IAggregateRoot entity, Object dataobject)
        {
            PropertyCopier.Copy(entity, dataobject);
            return dataobject;
        }

        /// <summary>
        /// One new data object of the given object's type for each entity, in order.
        /// </summary>
        public static List<Object> ConvertEntityToDataObjectList(List<IAggregateRoot> entityList, BaseDataObject dataObjList)
        {
            var list = new List<Object>();
            foreach (var entity in entityList)
            {
                list.Add(ConvertEntityToDataObject(entity, Activator.CreateInstance(dataObjList.GetType())));
            }
            return list;
        }
    }
}
