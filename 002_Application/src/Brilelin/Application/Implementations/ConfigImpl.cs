using System.Collections.Generic;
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
    /// Taxpayers (UT_Config) through the config repository and its unit of work.
    /// </summary>
    public class ConfigImpl : IConfigService
    {
        public IRepositoryContextManager _repositoryContextManager;
        public IRepository<ConfigEntity> _repository;

        public ConfigImpl()
        {
            _repositoryContextManager = ServiceSupport.NewContextManager();
            _repository = _repositoryContextManager.GetRepository<ConfigEntity>();
        }

        private ConfigRepository Repository { get { return (ConfigRepository)_repository; } }

        /// <summary>
        /// 已注册（平台编码 PTBM 非空）的纳税人。
        /// </summary>
        public List<ConfigDataObject> GetAllListWithPtbm()
        {
            return ServiceSupport.ToDataObjects<ConfigDataObject>(_repository.GetList("PTBM is not null and PTBM<>''", "ID"));
        }

        public List<ConfigDataObject> GetAllList()
        {
            return ServiceSupport.ToDataObjects<ConfigDataObject>(_repository.GetList("1=1", "ID"));
        }

        /// <summary>
        /// False for an empty taxpayer number or one that is already there.
        /// </summary>
        public bool Add(string NSRSBH)
        {
            if (string.IsNullOrWhiteSpace(NSRSBH) || Exist(NSRSBH))
            {
                return false;
            }
            _repository.Add(new ConfigEntity { NSRSBH = NSRSBH });
            _repositoryContextManager.Commit();
            return true;
        }

        public bool Update(ConfigDataObject configobj)
        {
            if (configobj == null || !Exist(configobj.NSRSBH))
            {
                return false;
            }
            _repository.Update(ServiceSupport.ToEntity<ConfigEntity>(configobj));
            _repositoryContextManager.Commit();
            return true;
        }

        public bool Exist(string NSRSBH)
        {
            return !string.IsNullOrEmpty(NSRSBH) && Repository.GetByNSRSBH(NSRSBH).Any();
        }

        /// <summary>
        /// Deletes one taxpayer, or, given a parenthesised list such as ('A','B'), every taxpayer not in it.
        /// </summary>
        public bool Delete(string NSRSBH)
        {
            if (string.IsNullOrEmpty(NSRSBH))
            {
                return false;
            }
            return _repository.PersistDeletedItem(new ConfigEntity { NSRSBH = NSRSBH }) > 0;
        }

        /// <summary>
        /// Null for an unknown taxpayer number.
        /// </summary>
        public ConfigDataObject GetConfigDataObject(string NSRSBH)
        {
            return ServiceSupport.ToDataObject<ConfigDataObject>(Repository.GetByNSRSBH(NSRSBH).FirstOrDefault());
        }
    }
}
