using System;
using System.Collections.Generic;
using BRILELIN.Infrastructure;
using AutoMapper;
using BRILELIN.Application.DataObjects;


namespace BRILELIN.Application.Conversion
{
    public class EntityToDataObject
    {
        /// <summary>
        /// Returns the given dataobject unchanged; the entity is not read.
        /// </summary>
        public static Object ConvertEntityToDataObject(IAggregateRoot entity, Object dataobject)
        {
            return dataobject;
        }

        /// <summary>
        /// Always returns null, whatever list is passed.
        /// </summary>
        public static List<Object> ConvertEntityToDataObjectList(List<IAggregateRoot> entityList, BaseDataObject dataObjList)
        {
            return null;
        }
    }
}
