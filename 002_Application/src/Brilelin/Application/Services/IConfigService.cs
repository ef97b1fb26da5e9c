/*
 * Declares the contract for ConfigDataObject records keyed by an NSRSBH string. It covers listing,
 * add, existence check, delete, single lookup and whole-object update, each reporting a bool
 * result.
 */
using System.Collections.Generic;

using BRILELIN.Application.DataObjects;

namespace BRILELIN.Application.Services
{
    public interface IConfigService
    {
        /// <summary>
        /// 全部,包含配置的不同税号的空目录
        /// </summary>
        List<ConfigDataObject> GetAllListWithPtbm();
        /// <summary>
        /// 全部,不包含配置的不同税号的空目录
        /// </summary>
        List<ConfigDataObject> GetAllList();

        bool Add(string NSRSBH);

        bool Exist(string NSRSBH);

        bool Delete(string NSRSBH);

        ConfigDataObject GetConfigDataObject(string NSRSBH);
        bool Update(ConfigDataObject configobj);
    }
}
