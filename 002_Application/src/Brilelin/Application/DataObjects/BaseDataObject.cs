/*
 * Gives every data object a shallow MemberwiseClone copy, with reference fields shared.
 */
using System;
using BRILELIN.Infrastructure;

namespace BRILELIN.Application.DataObjects
{
    public class BaseDataObject : ICloneable
    {
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
