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
    public class SysConfigImpl : ISysConfigService
    {
        public IRepositoryContextManager _repositoryContextManager;
        public IRepository<SysConfigEntity> _repository;

        public SysConfigImpl()
        {  
        }

        /// <summary>
        /// Always reports success without touching the repository.
        /// </summary>
        public bool Add(SysConfigDataObject sysconfigobj)
        {
            return true;
        }

        public bool Update(SysConfigDataObject sysconfigobj)
        {
            return true;
        }

        /// <summary>
        /// Always true, so a caller that skips Add when this is true never adds.
        /// </summary>
        public bool Exist()
        {
            return true;
        }

        /// <summary>
        /// Always reports success, whatever object is passed, including null.
        /// </summary>
        public bool Delete(SysConfigDataObject sysconfigobj)
        {
  
            return true;
        }

        /// <summary>
        /// Always null; callers must handle a null result.
        /// </summary>
        public SysConfigDataObject Get()
        {
            return null;
        }


    }
}
