/*
 * Declares the contract for PathConfigDataObject records keyed by NSRSBH. GetList returns a list
 * for one NSRSBH, while GetConfigDataObject returns a single object.
 */
using System.Collections.Generic;
using BRILELIN.Application.DataObjects;

namespace BRILELIN.Application.Services
{
    public interface IPathConfigService
    {
        List<PathConfigDataObject> GetAllList();
        int Add(PathConfigDataObject pathConfig);
        List<PathConfigDataObject> GetList(string NSRSBH);
        bool Exist(string NSRSBH);
        bool Delete(string NSRSBH);
        PathConfigDataObject GetConfigDataObject(string NSRSBH);

        bool Update(PathConfigDataObject configobj);
    }
}
