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

        private PathConfigRepository Repository { get { return (PathConfigRepository)_repository; } }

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
            return ServiceSupport.ToDataObjects<PathConfigDataObject>(Repository.GetByNSRSBH(NSRSBH));
        }

        public bool Exist(string NSRSBH)
        {
            return Repository.GetByNSRSBH(NSRSBH).Any();
        }

        /// <summary>
        /// Deletes every folder of one taxpayer.
        /// </summary>
        public bool Delete(string NSRSBH)
        {
            return _repository.PersistDeletedItem(new PathConfigEntity { NSRSBH = NSRSBH }) > 0;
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
            return _repository.PersistUpdatedItem(ServiceSupport.ToEntity<PathConfigEntity>(configobj)) > 0;
        }
    }
}
