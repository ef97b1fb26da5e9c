using System.Collections.Generic;
using BRILELIN.Application.Services;
using BRILELIN.Infrastructure;
using BRILELIN.Domain.Repositories;
using BRILELIN.Domain.Entities;
using AppConfig = BRILELIN.Application.Configurations.AppConfiguration;
using BRILELIN.Application.DataObjects;
using BRILELIN.Domain;
using BRILELIN.Infrastructure.Extensions;
using AutoMapper;
using BRILELIN.Application.Conversion;

namespace BRILELIN.Application.Implementations
{
    /// <summary>
    /// The public repository fields are never assigned here and no method reads them.
    /// </summary>
    public class ConfigImpl : IConfigService
    {
        public IRepositoryContextManager _repositoryContextManager;
        public IRepository<ConfigEntity> _repository;

        public ConfigImpl()
        {  
        }

        /// <summary>
        /// Always null, not an empty list, so iterating the result throws NullReferenceException.
        /// </summary>
        public List<ConfigDataObject> GetAllListWithPtbm()
        { 
            return null;
        }
        /// <summary>
        /// Always null; same null handling as GetAllListWithPtbm.
        /// </summary>
        public List<ConfigDataObject> GetAllList()
        { 
            return null;
        }

        /// <summary>
        /// Always true for any taxpayer number, including null or a duplicate.
        /// </summary>
        public bool Add(string NSRSBH)
        {
            return true;
        }

        public bool Update(ConfigDataObject configobj)
        {
            return true;
        }

        /// <summary>
        /// Always true, so an add guarded by this check never runs.
        /// </summary>
        public bool Exist(string NSRSBH)
        {
            return true;
        }

        public bool Delete(string NSRSBH)
        {
            return true;
        }

        /// <summary>
        /// Always null, even for a known taxpayer number.
        /// </summary>
        public ConfigDataObject GetConfigDataObject(string NSRSBH)
        {
            return null;
        }
    }
}
