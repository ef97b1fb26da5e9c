using System.Linq;
using BRILELIN.Application.Services;
using BRILELIN.Infrastructure;
using BRILELIN.Domain.Repositories;
using BRILELIN.Domain.Entities;
using BRILELIN.Application.DataObjects;
using BRILELIN.Domain;
using BRILELIN.Application.Conversion;

namespace BRILELIN.Application.Implementations
{
    /// <summary>
    /// The one settings row (UT_SysConfig) through the settings repository and its unit of work.
    /// </summary>
    public class SysConfigImpl : ISysConfigService
    {
        public IRepositoryContextManager _repositoryContextManager;
        public IRepository<SysConfigEntity> _repository;

        public SysConfigImpl()
        {
            _repositoryContextManager = ServiceSupport.NewContextManager();
            _repository = _repositoryContextManager.GetRepository<SysConfigEntity>();
        }

        public bool Add(SysConfigDataObject sysconfigobj)
        {
            return _repository.PersistNewItem(ServiceSupport.ToEntity<SysConfigEntity>(sysconfigobj)) > 0;
        }

        /// <summary>
        /// Writes the given settings into the one settings row, keeping the others; false when there is no row.
        /// </summary>
        public bool Update(SysConfigDataObject sysconfigobj)
        {
            var current = _repository.Get("1=1").FirstOrDefault();
            if (current == null) return false;
            if (sysconfigobj.Config1 != null) current.Config1 = sysconfigobj.Config1;
            if (sysconfigobj.Config2 != null) current.Config2 = sysconfigobj.Config2;
            _repository.Update(current);
            _repositoryContextManager.Commit();
            return true;
        }

        public bool Exist()
        {
            return _repository.Exists();
        }

        /// <summary>
        /// Deletes the settings row holding these Config1 and Config2 values.
        /// </summary>
        public bool Delete(SysConfigDataObject sysconfigobj)
        {
            return _repository.PersistDeletedItem(ServiceSupport.ToEntity<SysConfigEntity>(sysconfigobj)) > 0;
        }

        /// <summary>
        /// The settings row; null when there is none.
        /// </summary>
        public SysConfigDataObject Get()
        {
            return ServiceSupport.ToDataObject<SysConfigDataObject>(_repository.Get("1=1").FirstOrDefault());
        }
    }
}
