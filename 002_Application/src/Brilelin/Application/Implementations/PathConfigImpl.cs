using System.Collections.Generic;
using System.Linq;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Services;
using BRILELIN.Domain.Entities;
using BRILELIN.Domain.Repositories;

namespace BRILELIN.Application.Implementations
{
    /// <summary>
    /// Per-taxpayer invoice export folders (UT_ConfigPath) through the path repository and its unit of work.
    /// </summary>
    public class PathConfigImpl : IPathConfigService
    {
        public IRepositoryContextManager _repositoryContextManager;
        public IRepository<PathConfigEntity> _repository;

        public PathConfigImpl()
        {
            _repositoryContextManager = ServiceSupport.NewContextManager();
            _repository = _repositoryContextManager.GetRepository<PathConfigEntity>();
        }

        public List<PathConfigDataObject> GetAllList()
        {
            return ServiceSupport.ToDataObjects<PathConfigDataObject>(_repository.GetList("1=1", "ID"));
        }

        public int Add(PathConfigDataObject pathConfig)
        {
            return _repository.PersistNewItem(ServiceSupport.ToEntity<PathConfigEntity>(pathConfig));
        }

        public List<PathConfigDataObject> GetList(string NSRSBH)
        {
            return ServiceSupport.ToDataObjects<PathConfigDataObject>(_repository.GetList("NSRSBH=" + ServiceSupport.Quote(NSRSBH), "ID"));
        }

        public bool Exist(string NSRSBH)
        {
            return _repository.Exists("NSRSBH=" + ServiceSupport.Quote(NSRSBH));
        }

        /// <summary>
        /// Deletes every folder of one taxpayer.
        /// </summary>
        public bool Delete(string NSRSBH)
        {
            _repository.Remove(new PathConfigEntity { NSRSBH = NSRSBH });
            _repositoryContextManager.Commit();
            return true;
        }

        public PathConfigDataObject GetConfigDataObject(string NSRSBH)
        {
            return GetList(NSRSBH).FirstOrDefault();
        }

        /// <summary>
        /// Updates the folder with this ID and taxpayer number.
        /// </summary>
        public bool Update(PathConfigDataObject configobj)
        {
            _repository.Update(ServiceSupport.ToEntity<PathConfigEntity>(configobj));
            _repositoryContextManager.Commit();
            return true;
        }
    }
}
