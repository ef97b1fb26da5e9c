/*
 * Declares the contract for one system configuration record; Get and Exist take no key, unlike the
 * other config services.
 */
using BRILELIN.Application.DataObjects;
namespace BRILELIN.Application.Services
{
    public interface ISysConfigService
    {
        bool Add(SysConfigDataObject sysconfigobj);
        bool Update(SysConfigDataObject sysconfigobj);
        bool Exist();
        bool Delete(SysConfigDataObject sysconfigobj);

        SysConfigDataObject Get();
    }
}
