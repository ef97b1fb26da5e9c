using System;
using System.Collections.Generic;
using System.Linq;
using BRILELIN.Domain.Repositories;
using BRILELIN.Domain.Entities;
using BRILELIN.Infrastructure;
using BRILELIN.Application.Services;
using BRILELIN.Domain;
using BRILELIN.Application.DataObjects;

namespace BRILELIN.Application.Implementation
{
    public class CopyFileImpl : ICopyFileService
    {
        public IRepositoryContextManager _repositoryContextManager;
        public IRepository<CopyFileEntity> _repository;
        public CopyFileImpl()
        {
            _repositoryContextManager = BRILELIN.Application.Implementations.ServiceSupport.NewContextManager();
            _repository = _repositoryContextManager.GetRepository<CopyFileEntity>();
        }

        private CopyFileRepository Repository { get { return (CopyFileRepository)_repository; } }

        public bool Exists(string FILENAME)
        {
            return Repository.GetByFileName(FILENAME).Any();
        }

        /// <summary>
        /// Updates the copies whose file name shares the first two '_' parts; returns the rows changed.
        /// </summary>
        public int Update(CopyFileDataObject aggregateRoot)
        {
            return _repository.PersistUpdatedItem(ToEntity(aggregateRoot));
        }

        public int Add(CopyFileDataObject aggregateRoot)
        {
            return _repository.PersistNewItem(ToEntity(aggregateRoot));
        }

        public List<CopyFileDataObject> GetList(string fileName)
        {
            return ToDataObjects(Repository.GetByFileName(fileName));
        }

        /// <summary>
        /// Copies not yet turned into a PDF, operated on or after startDate when it is given.
        /// </summary>
        public List<CopyFileDataObject> GetAllNotFinisedList(DateTime? startDate)
        {
            return ToDataObjects(Repository.GetNotFinished(null, startDate.HasValue ? startDate.Value.ToString("yyyy-MM-dd HH:mm:ss") : null));
        }

        public List<CopyFileDataObject> GetAllNotFinisedList(string NSRSBH)
        {
            return ToDataObjects(Repository.GetNotFinished(NSRSBH, null));
        }

        /// <summary>
        /// Stores the outcome of a PDF request on the copy with this ID (ISFINISHED and BYZD3-6).
        /// </summary>
        public bool FinishPDF(CopyFileDataObject aggregateRoot)
        {
            return _repository.PersistFinishPDFItem(ToEntity(aggregateRoot)) > 0;
        }

        public int Delete(CopyFileDataObject aggregateRoot)
        {
            return _repository.PersistDeletedItem(ToEntity(aggregateRoot));
        }

        /// <summary>
        /// Marks the copy finished; false when no row changed.
        /// </summary>
        public bool UpdatePDFFinish(CopyFileDataObject aggregateRoot)
        {
            var entity = ToEntity(aggregateRoot);
            entity.ISFINISHED = "1";
            return _repository.PersistUpdatedItem(entity) > 0;
        }

        private static CopyFileEntity ToEntity(CopyFileDataObject dataObject)
        {
            return BRILELIN.Application.Implementations.ServiceSupport.ToEntity<CopyFileEntity>(dataObject);
        }

        private static List<CopyFileDataObject> ToDataObjects(IEnumerable<CopyFileEntity> entities)
        {
            return BRILELIN.Application.Implementations.ServiceSupport.ToDataObjects<CopyFileDataObject>(entities);
        }
    }
}
